// Replacement for Ninject (the calls made): StandardKernel with Bind/To/ToConstant, modules loaded
// by instance or from an assembly, and resolution with constructor injection. A concrete class
// with no binding is bound to itself, as Ninject does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ninject.Modules;
using Ninject.Syntax;

namespace Ninject.Syntax
{
    public interface IResolutionRoot
    {
        object TryResolve(Type service);
        IEnumerable<object> ResolveAll(Type service);
    }

    public interface IBindingRoot
    {
        IBindingToSyntax<T> Bind<T>();
        IBindingToSyntax<object> Bind(Type service);
    }

    public interface IBindingToSyntax<T>
    {
        void To(Type implementation);
        void ToConstant(T value);
    }
}

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        void OnLoad(IKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule, IBindingRoot
    {
        public IKernel Kernel { get; private set; }

        public void OnLoad(IKernel kernel)
        {
            Kernel = kernel;
            Load();
        }

        public abstract void Load();

        public IBindingToSyntax<T> Bind<T>() => Kernel.Bind<T>();

        public IBindingToSyntax<object> Bind(Type service) => Kernel.Bind(service);
    }
}

namespace Ninject
{
    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }

    public interface IKernel : IResolutionRoot, IBindingRoot, IDisposable
    {
        void Load(params INinjectModule[] modules);
        void Load(params Assembly[] assemblies);
    }

    public class StandardKernel : IKernel
    {
        private readonly Dictionary<Type, List<Func<object>>> _bindings = new Dictionary<Type, List<Func<object>>>();

        public StandardKernel(params INinjectModule[] modules)
        {
            Load(modules);
        }

        /// <summary>
        /// Modules are not tracked by this stub, so loading the same module twice adds each of its
        /// bindings twice, and TryResolve then gives null for those services because each has two
        /// providers. Ninject itself throws NotSupportedException when a module with the same name
        /// is already loaded.
        /// </summary>
        public void Load(params INinjectModule[] modules)
        {
            foreach (INinjectModule module in modules)
            {
                module.OnLoad(this);
            }
        }

        /// <summary>Loads the public modules of the assemblies that have a parameterless constructor.</summary>
        public void Load(params Assembly[] assemblies)
        {
            Load(assemblies.SelectMany(a => a.GetExportedTypes())
                .Where(t => typeof(INinjectModule).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (INinjectModule)Activator.CreateInstance(t)).ToArray());
        }

        public IBindingToSyntax<T> Bind<T>() => new Binding<T>(this, typeof(T));

        public IBindingToSyntax<object> Bind(Type service) => new Binding<object>(this, service);

        public object TryResolve(Type service)
        {
            lock (_bindings)
            {
                if (_bindings.TryGetValue(service, out List<Func<object>> providers))
                {
                    return providers.Count == 1 ? providers[0]() : null;
                }
            }
            return IsSelfBindable(service) ? Activate(service) : null;
        }

        public IEnumerable<object> ResolveAll(Type service)
        {
            List<Func<object>> providers;
            lock (_bindings)
            {
                providers = _bindings.TryGetValue(service, out List<Func<object>> list) ? list.ToList() : new List<Func<object>>();
            }
            return providers.Select(p => p()).ToList();
        }

        public void Dispose()
        {
            lock (_bindings)
            {
                _bindings.Clear();
            }
        }

        private void AddBinding(Type service, Func<object> provider)
        {
            lock (_bindings)
            {
                if (!_bindings.TryGetValue(service, out List<Func<object>> providers))
                {
                    _bindings[service] = providers = new List<Func<object>>();
                }
                providers.Add(provider);
            }
        }

        private static bool IsSelfBindable(Type type)
        {
            return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && type != typeof(string);
        }

        /// <summary>Calls the constructor with the most parameters that can all be resolved.</summary>
        private object Activate(Type implementation)
        {
            // This stub picks a constructor by parameter count alone and injects no properties.
            // Ninject itself ranks a constructor marked with its Inject attribute above all
            // others.
            foreach (ConstructorInfo constructor in implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                ParameterInfo[] parameters = constructor.GetParameters();
                object[] arguments = parameters.Select(p => TryResolve(p.ParameterType)).ToArray();
                if (arguments.All(a => a != null))
                {
                    return constructor.Invoke(arguments);
                }
            }
            return null;
        }

        private class Binding<T> : IBindingToSyntax<T>
        {
            private readonly StandardKernel _kernel;
            private readonly Type _service;

            public Binding(StandardKernel kernel, Type service)
            {
                _kernel = kernel;
                _service = service;
            }

            public void To(Type implementation)
            {
                _kernel.AddBinding(_service, () => _kernel.Activate(implementation)
                    ?? throw new ActivationException("Cannot activate " + implementation));
            }

            public void ToConstant(T value)
            {
                _kernel.AddBinding(_service, () => value);
            }
        }
    }

    public static class ResolutionExtensions
    {
        public static object TryGet(this IResolutionRoot root, Type service) => root.TryResolve(service);

        public static IEnumerable<object> GetAll(this IResolutionRoot root, Type service) => root.ResolveAll(service);
    }
}
