using System;
using System.Linq;
using System.Web.Http;
using Briretro.BLL;
using Briretro.BLL.Attributes;
using Briretro.BLL.Configuration;
using Briretro.BLL.IoC;
using Briretro.BLL.Timerjobs;
using Briretro.BLL.WebApiFilters;
using Newtonsoft.Json.Serialization;
using Unity;
using Unity.Lifetime;

namespace Meldevia.Web
{
    // The program's start: the container behind Ioc, routes, filters, modules and timer jobs.
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            var container = new UnityContainer();
            var types = typeof(Ioc).Assembly.GetTypes();
            var classes = types.Where(t => t.IsClass && !t.IsAbstract && !t.IsNested).ToList();
            foreach (var contract in types.Where(t => t.IsInterface))
            {
                var implementations = classes.Where(c => contract.IsGenericTypeDefinition
                    ? c.IsGenericTypeDefinition && c.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == contract)
                    : contract.IsAssignableFrom(c) && Buildable(c, contract)).ToList();
                implementations.ForEach(c => container.RegisterType(contract, c, c.FullName));
                if (implementations.Count == 1)
                {
                    container.RegisterType(contract, implementations[0]);
                }
            }

            container.RegisterType<IMeldeviaTimerJobRepository, MeldeviaTimerJobRepository>(new ContainerControlledLifetimeManager());
            Ioc.Container = container;
            AutoMapper.Mapper.Initialize(cfg => cfg.AddProfiles(typeof(Ioc).Assembly));

            config.DependencyResolver = new UnityResolver(container);
            config.MapHttpAttributeRoutes();
            config.MessageHandlers.Add(new CurrentRequestHandler());
            config.Filters.Add(new ValidateTokenAttribute());
            config.Formatters.Remove(config.Formatters.XmlFormatter);
            // [Serializable] models (kept in caches) are written by their properties, not by their backing fields.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new DefaultContractResolver();

            var modules = classes.Where(typeof(IMeldeviaModule).IsAssignableFrom)
                .Select(m => (IMeldeviaModule)container.Resolve(m)).ToList();
            modules.ForEach(m => m.ApplicationStart());
            modules.ForEach(m => m.ApplicationReady());
        }

        // The container can build the class as the contract: a constructor takes neither values (strings, numbers) nor
        // the contract's array (a composite of the contract, e.g. AllSmartWords, is not one of its parts).
        private static bool Buildable(Type c, Type contract)
        {
            return c.GetConstructors().Any(k => k.GetParameters().All(p => !p.ParameterType.IsValueType && p.ParameterType != typeof(string) && p.ParameterType != contract.MakeArrayType()));
        }
    }
}
