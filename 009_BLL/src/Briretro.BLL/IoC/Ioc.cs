/*
 * Static service locator over a Unity container, which must be assigned to Container before
 * Resolve is called. ResolveWithContext uses the Web API request's scope instead.
 */
using System.Net.Http;
using System.Web.Http.Controllers;
using Unity;

namespace Briretro.BLL.IoC
{
    public static class Ioc
    {
        public static IUnityContainer Container { get; set; }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        // Resolves from the dependency scope of the action's request.
        public static T ResolveWithContext<T>(HttpActionContext actionContext)
        {
            return (T)actionContext.Request.GetDependencyScope().GetService(typeof(T));
        }
    }
}
