/*
 * Adapts a Unity container to the Web API dependency resolver. The root resolver wraps the
 * application container, and BeginScope hands each scope a child container that is disposed
 * together with the scope.
 */
using Unity;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Dependencies;

namespace BxServiceBroker
{
    /// <summary>
    /// http://stackoverflow.com/a/15301203
    /// </summary>
    public class ScopeContainer : IDependencyScope
    {
        protected IUnityContainer container;

        public ScopeContainer(IUnityContainer container)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            // Unregistered types yield null here, and an empty list in GetServices, so Web API
            // falls back to its own defaults instead of Unity building the type.
            if (container.IsRegistered(serviceType))
            {
                return container.Resolve(serviceType);
            }
            else
            {
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            if (container.IsRegistered(serviceType))
            {
                return container.ResolveAll(serviceType);
            }
            else
            {
                return new List<object>();
            }
        }

        public void Dispose()
        {
            // Disposes the wrapped container: for the root resolver that is the application
            // container itself, and for a scope only its child.
            container.Dispose();
        }
    }

    public class IoCContainer : ScopeContainer, IDependencyResolver
    {
        public IoCContainer(IUnityContainer container)
            : base(container)
        {
        }

        public IDependencyScope BeginScope()
        {
            IUnityContainer child = container.CreateChildContainer();
            return new ScopeContainer(child);
        }
    }
}
