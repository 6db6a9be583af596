// Stand-in for the Ninject package (not served by the package registry): the kernel, with only the
// members the DI part calls. It builds each requested type by constructor injection from the module's
// bindings, like Ninject: a new instance per request unless the binding is in singleton scope, and a
// concrete class that has no binding is bound to itself.
using System;
using System.Collections.Generic;
using System.Linq;
using Ninject.Activation;
using Ninject.Modules;
using Ninject.Parameters;
using Ninject.Syntax;

namespace Ninject
{
    public interface IKernel : IResolutionRoot
    {
    }

    public class StandardKernel : IKernel
    {
        private readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();

        public StandardKernel(params INinjectModule[] modules)
        {
            foreach (var module in modules)
            {
                module.OnLoad(this);
            }
        }

        internal void AddBinding(Type service, Binding binding)
        {
            _bindings[service] = binding;
        }

        public object Resolve(Type service)
        {
            Binding binding;
            if (_bindings.TryGetValue(service, out binding)
                || (service.IsGenericType && _bindings.TryGetValue(service.GetGenericTypeDefinition(), out binding)))
            {
                return binding.GetInstance(new Context(this, service));
            }

            if (service.IsClass && !service.IsAbstract)
            {
                return Create(service);
            }

            throw new InvalidOperationException("No binding is available for " + service.FullName);
        }

        /// <summary>
        /// Creates the type through its public constructor with the most parameters, resolving each of them
        /// </summary>
        internal object Create(Type implementation)
        {
            var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();

            return constructor.Invoke(arguments);
        }

        private class Context : IContext
        {
            public Context(IKernel kernel, Type service)
            {
                Kernel = kernel;
                GenericArguments = service.IsGenericType ? service.GetGenericArguments() : new Type[0];
            }

            public IKernel Kernel { get; private set; }

            public Type[] GenericArguments { get; private set; }
        }
    }

    public static class ResolutionExtensions
    {
        public static T Get<T>(this IResolutionRoot root, params IParameter[] parameters)
        {
            return (T)root.Resolve(typeof(T));
        }

        public static object Get(this IResolutionRoot root, Type service, params IParameter[] parameters)
        {
            return root.Resolve(service);
        }
    }
}

namespace Ninject.Syntax
{
    public interface IResolutionRoot
    {
        object Resolve(Type service);
    }
}

namespace Ninject.Parameters
{
    public interface IParameter
    {
    }
}

namespace Ninject.Activation
{
    public interface IContext
    {
        IKernel Kernel { get; }

        Type[] GenericArguments { get; }
    }
}
