// Stand-in for the host platform's service location: a settable static locator over the container.
namespace EPiServer.ServiceLocation
{
    using StructureMap;

    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; set; }
    }

    public class StructureMapServiceLocator : IServiceLocator
    {
        private readonly IContainer _container;

        public StructureMapServiceLocator(IContainer container)
        {
            _container = container;
        }

        public T GetInstance<T>() => _container.GetInstance<T>();
    }

    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(IContainer container)
        {
            Container = container;
        }

        public IContainer Container { get; }
    }

    public interface IConfigurableModule : EPiServer.Framework.IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }
}
