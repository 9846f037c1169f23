// Stand-in for the Funq container bundled with ServiceStack v3: instances and factories registered
// by type, resolved by type.
using System;
using System.Collections.Generic;

namespace Funq
{
    public class Container : IDisposable
    {
        readonly Dictionary<Type, Func<Container, object>> factories = new Dictionary<Type, Func<Container, object>>();

        public void Register<TService>(TService instance)
        {
            Register(typeof(TService), c => instance);
        }

        public void Register<TService>(Func<Container, TService> factory)
        {
            Register(typeof(TService), c => factory(c));
        }

        public void Register(Type serviceType, Func<Container, object> factory)
        {
            lock (factories) factories[serviceType] = factory;
        }

        public object TryResolve(Type serviceType)
        {
            Func<Container, object> factory;
            lock (factories)
                if (!factories.TryGetValue(serviceType, out factory)) return null;
            // The factory runs on every resolve, so each call may build a new object. Funq, by
            // default, reuses one instance per container.
            return factory(this);
        }

        public TService TryResolve<TService>()
        {
            var o = TryResolve(typeof(TService));
            return o == null ? default(TService) : (TService)o;
        }

        public TService Resolve<TService>()
        {
            var o = TryResolve(typeof(TService));
            if (o == null)
                throw new InvalidOperationException("Required dependency of type " + typeof(TService).Name + " could not be resolved.");
            return (TService)o;
        }

        public void Dispose()
        {
            lock (factories) factories.Clear();
        }
    }
}
