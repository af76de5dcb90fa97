// Stand-in for the host platform's initialization engine: an http module that builds the container and runs the [InitializableModule] classes once.
namespace EPiServer.Framework
{
    using System;
    using EPiServer.Framework.Initialization;

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
        void Preload(string[] parameters);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        /// <summary>
        /// Takes one type per attribute and is repeated for several dependencies, whereas the
        /// platform's attribute takes a params array of types.
        /// </summary>
        public ModuleDependencyAttribute(Type dependency)
        {
            Dependency = dependency;
        }

        public Type Dependency { get; }
    }

    public static class Validator
    {
        public static void ThrowIfNull(string parameterName, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }
    }
}

namespace EPiServer.Framework.Initialization
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Web;
    using System.Web.Hosting;
    using EPiServer.Core;
    using EPiServer.DataAbstraction;
    using EPiServer.Framework.Blobs;
    using EPiServer.ServiceLocation;
    using Mediachase.Commerce.BackgroundTasks;
    using Mediachase.Commerce.Catalog;
    using Mediachase.Commerce.Inventory;
    using Mediachase.Commerce.Pricing;
    using StructureMap;

    public class InitializationEngine
    {
        public IContainer Container { get; internal set; }
    }

    public class InitializationHttpModule : IHttpModule
    {
        private static readonly object Lock = new object();
        private static InitializationEngine _engine;

        public void Init(HttpApplication context) => InitializeOnce();

        /// <summary>
        /// Empty, and no module's Uninitialize is ever called, unlike the platform, which
        /// uninitializes modules when the application shuts down.
        /// </summary>
        public void Dispose()
        {
        }

        // Runs the platform initialization once per application domain and returns the engine.
        public static InitializationEngine InitializeOnce()
        {
            lock (Lock)
            {
                if (_engine != null)
                {
                    return _engine;
                }
                if (System.Configuration.ConfigurationManager.GetSection("log4net") != null)
                {
                    log4net.Config.XmlConfigurator.Configure();
                }
                var container = new Container(c =>
                {
                    c.For<ICatalogSystem>().Use(new CatalogSystem());
                    c.For<ReferenceConverter>().Use(new ReferenceConverter());
                    c.For<IPriceDetailService>().Use(new InMemoryPriceDetailService());
                    c.For<IWarehouseRepository>().Use(new InMemoryWarehouseRepository());
                    c.For<IWarehouseInventoryService>().Use(new InMemoryWarehouseInventoryService());
                    c.For<IBackgroundTaskManager>().Use(new BackgroundTaskManager());
                    c.For<IContentRepository>().Use(new InMemoryContentRepository());
                    c.For<IContentTypeRepository>().Use(new ContentTypeRepository());
                    c.For<IPropertyDefinitionRepository>().Use(new PropertyDefinitionRepository());
                    c.For<ITabDefinitionRepository>().Use(new TabDefinitionRepository());
                    c.For<BlobFactory>().Use(new BlobFactory());
                });
                ServiceLocator.Current = new StructureMapServiceLocator(container);
                var engine = new InitializationEngine { Container = container };
                var modules = SortByDependency(FindModuleTypes()).Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();
                var context = new ServiceConfigurationContext(container);
                foreach (var module in modules.OfType<IConfigurableModule>())
                {
                    module.ConfigureContainer(context);
                }
                foreach (var module in modules)
                {
                    module.Initialize(engine);
                }
                return _engine = engine;
            }
        }

        private static IEnumerable<Assembly> LoadAssemblies()
        {
            if (HostingEnvironment.IsHosted)
            {
                System.Web.Compilation.BuildManager.GetReferencedAssemblies();
            }
            else
            {
                foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                {
                    try
                    {
                        Assembly.Load(AssemblyName.GetAssemblyName(file));
                    }
                    catch (Exception)
                    {
                        // Not a loadable managed assembly.
                    }
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        private static List<Type> FindModuleTypes()
        {
            var types = new List<Type>();
            foreach (var assembly in LoadAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] candidates;
                try
                {
                    candidates = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    candidates = ex.Types.Where(t => t != null).ToArray();
                }
                types.AddRange(candidates.Where(t => t.IsClass && !t.IsAbstract && typeof(IInitializableModule).IsAssignableFrom(t)
                    && t.IsDefined(typeof(InitializableModuleAttribute), false)));
            }
            return types.Distinct().OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
        }

        // Depth-first ordering: every module comes after the modules it depends on.
        private static List<Type> SortByDependency(List<Type> types)
        {
            var sorted = new List<Type>();
            var visiting = new HashSet<Type>();
            void Visit(Type t)
            {
                if (sorted.Contains(t) || !types.Contains(t))
                {
                    return;
                }
                if (!visiting.Add(t))
                {
                    throw new InvalidOperationException("Circular module dependency at " + t.FullName);
                }
                foreach (ModuleDependencyAttribute d in t.GetCustomAttributes(typeof(ModuleDependencyAttribute), false))
                {
                    Visit(d.Dependency);
                }
                sorted.Add(t);
            }
            types.ForEach(Visit);
            return sorted;
        }
    }
}
