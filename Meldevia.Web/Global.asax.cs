/*
 * Configures Web API, which fills Ioc's container, and only then resolves and starts the timer job
 * manager from it.
 */
using System.Web;
using System.Web.Http;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;

namespace Meldevia.Web
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(config => WebApiConfig.Register(config));
            Ioc.Resolve<IMeldeviaTimerjobMananger>().Start();
        }
    }
}
