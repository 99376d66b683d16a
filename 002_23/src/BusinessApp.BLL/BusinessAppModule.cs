using Briretro.BLL.Configuration;
using Briretro.BLL.IoC;
using BusinessApp.DAL.UnitOfWork;
using Unity;
using Unity.Lifetime;

namespace BusinessApp.BLL
{
    // BusinessApp's part of the start: the managers and features a controller gets share one unit of work (one
    // database context), so a site created by one is the site the other returns.
    public class BusinessAppModule : IMeldeviaModule
    {
        public void ApplicationStart()
        {
            // Per resolve: every object built by one Resolve call shares a single unit of work,
            // and the next Resolve gets a new one.
            Ioc.Container.RegisterType<IBusinessAppUnitOfWork, BusinessAppUnitOfWork>(new PerResolveLifetimeManager());
        }

        public void ApplicationReady()
        {
        }
    }
}
