/*
 * Adapts a StructureMap container to Web API dependency resolution: root lookups go through the
 * inherited scope, and BeginScope wraps a nested container per scope.
 */
using System.Web.Http.Dependencies;
using StructureMap;

namespace EPiServer.Integration.Configuration
{
    public class StructureMapDependencyResolver : StructureMapScope, IDependencyResolver
    {
        /// <summary>
        /// Held here because the base class keeps its own copy private.
        /// </summary>
        private readonly IContainer _container;
        public StructureMapDependencyResolver(IContainer container) : base(container)
        {
            _container = container;
        }

        public IDependencyScope BeginScope()
        {
            var child = _container.GetNestedContainer();
            return new StructureMapScope(child);
        }
    }
}
