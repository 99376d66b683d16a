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
    }
}
