/*
 * Answers Web API's service lookups from one Unity container; an unregistered abstract type gives
 * null so Web API uses its own default, while Unity builds unregistered concrete types.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Unity;

namespace Meldevia.Web
{
    // Web API's dependency resolver over the program's Unity container: controllers get their managers injected.
    public class UnityResolver : IDependencyResolver
    {
        private readonly IUnityContainer _container;

        public UnityResolver(IUnityContainer container)
        {
            _container = container;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType.IsAbstract && !_container.IsRegistered(serviceType))
            {
                return null;
            }

            return _container.Resolve(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return _container.IsRegistered(serviceType) ? _container.ResolveAll(serviceType) : new object[0];
        }

        public IDependencyScope BeginScope()
        {
            // Every request shares this resolver as its scope, and the empty Dispose keeps Web API
            // from disposing the container.
            return this;
        }

        public void Dispose()
        {
        }
    }
}
