/*
 * Adapts a Ninject resolution root to Web API's dependency resolver interfaces. NinjectResolver
 * acts as the root scope over the kernel, and each BeginScope returns a new NinjectDependencyScope
 * over that same kernel, so all scopes share its bindings.
 */
using Ninject;
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;

namespace AlarmsAgent.Core.RestServer.Settings
{
    public class NinjectDependencyScope : IDependencyScope, IDisposable
    {
        Ninject.Syntax.IResolutionRoot resolver;

        internal NinjectDependencyScope(Ninject.Syntax.IResolutionRoot resolver)
        {
            this.resolver = resolver;
        }

        public void Dispose()
        {   
            // Only drops the reference and does not dispose the kernel; later GetService or
            // GetServices calls throw ObjectDisposedException.
            this.resolver = null;
        }

        public object GetService(Type serviceType)
        {
            if (this.resolver == null)
                throw new ObjectDisposedException("this", "This scope has already been disposed");

            // TryGet yields null for a type the kernel cannot resolve, which lets Web API fall
            // back to its own defaults.
            return resolver.TryGet(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            if (this.resolver == null)
                throw new ObjectDisposedException("this", "This scope has already been disposed");

            return resolver.GetAll(serviceType);
        }
    }

    public class NinjectResolver : NinjectDependencyScope, IDependencyResolver
    {
        Ninject.IKernel kernel;

        public NinjectResolver(IKernel kernel)
            : base(kernel)
        {
            this.kernel = kernel;
        }

        public IDependencyScope BeginScope()
        {
            return new NinjectDependencyScope(this.kernel);
        }
    }
}
