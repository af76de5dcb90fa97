/*
 * Hooks the integration's Web API into EPiServer startup. ConfigureContainer wraps the service
 * container in a StructureMap dependency resolver and keeps it in _resolver. Initialize then
 * installs that resolver in the global Web API configuration, so controllers get their constructor
 * arguments from the container. Initialize also sets the error detail policy, replaces request
 * buffering, resets JSON settings and maps attribute routes.
 */
using System.Web.Http;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Integration.Configuration;
using EPiServer.ServiceLocation;
using log4net;
using Newtonsoft.Json;

namespace EPiServer.Integration
{
    /// <summary>
    /// The module dependency makes this module initialize after the EPiServer web initialization
    /// module.
    /// </summary>
    [InitializableModule, ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    public class IntegrationInitialization : IConfigurableModule, IInitializableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context) {
            _log.Info((string.Format("Configuring StructureMap in {0}.", typeof(IntegrationInitialization).AssemblyQualifiedName)));
            _resolver = new StructureMapDependencyResolver(context.Container);
        }

        public void Initialize(InitializationEngine context) {
            _log.Info((string.Format("Initializing {0}.", typeof(IntegrationInitialization).AssemblyQualifiedName)));
            GlobalConfiguration.Configure(config => {
                // The existing selector is read before Replace, so it can be handed to the
                // streaming policy below.
                var policySelector = (System.Web.Http.Hosting.IHostBufferPolicySelector)config.Services.GetService(typeof(System.Web.Http.Hosting.IHostBufferPolicySelector));
                // Error details go to local callers only
                config.IncludeErrorDetailPolicy = System.Web.Http.IncludeErrorDetailPolicy.LocalOnly;
                config.DependencyResolver = _resolver;
                // This one disables the buffering of the requests input stream. Doing so, we gain the possibility to
                // receive really big POST request entity bodies
                config.Services.Replace(typeof(System.Web.Http.Hosting.IHostBufferPolicySelector), new StreamingInputPolicy(policySelector));
                var jsonMediaTypeFormatter = config.Formatters.JsonFormatter;
                // A new default settings object discards any serializer options set on the
                // formatter earlier.
                jsonMediaTypeFormatter.SerializerSettings = new JsonSerializerSettings();
                // Support attribute based routing with http verb specialized routing attributes (httpget,httpput,...)
                config.MapHttpAttributeRoutes();
            });
        }

        public void Preload(string[] parameters) { }

        public void Uninitialize(InitializationEngine context) { }

        private static readonly ILog _log = LogManager.GetLogger(typeof(IntegrationInitialization));
        /// <summary>
        /// Set in ConfigureContainer and read in Initialize; it stays null until ConfigureContainer
        /// runs.
        /// </summary>
        private System.Web.Http.Dependencies.IDependencyResolver _resolver;
    }
}
