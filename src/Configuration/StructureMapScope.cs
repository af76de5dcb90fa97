using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using StructureMap;

namespace EPiServer.Integration.Configuration
{
    public class StructureMapScope : IDependencyScope
    {
        private IContainer _container;
        
        public StructureMapScope(IContainer container)
        {
            if (container == null)
                throw new ArgumentNullException("container");
            _container = container;
        }

        public object GetService(Type serviceType)
        {
            // <summary>Retrieves a service from the scope.</summary>
            // <returns>The retrieved service.</returns>
            // <param name="serviceType">The service to be retrieved.</param>
            if (serviceType == null)
                return null;

            // Abstract and interface types resolve to null when unregistered, as Web API expects
            // for optional services; concrete types go through GetInstance, which can build
            // unregistered concrete classes.
            if (serviceType.IsAbstract || serviceType.IsInterface)
            {
                return _container.TryGetInstance(serviceType);
            }

            return _container.GetInstance(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return _container.GetAllInstances(serviceType).Cast<Object>();
        }
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes the container, the nested one of a request scope with its per-request
        /// instances, and drops the reference.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                _container.Dispose();
                _container = null;           
            }
        }
    }
}
