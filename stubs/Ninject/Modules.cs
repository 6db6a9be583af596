// Stand-in for the Ninject package (not served by the package registry): modules and binding syntax,
// with only the members the DI part calls.
using System;
using System.Collections.Generic;
using Ninject.Activation;
using Ninject.Planning.Bindings;
using Ninject.Syntax;

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        void OnLoad(IKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule
    {
        private StandardKernel _kernel;

        public ICollection<IBinding> Bindings { get; } = new List<IBinding>();

        public abstract void Load();

        public void OnLoad(IKernel kernel)
        {
            _kernel = (StandardKernel)kernel;
            Load();
        }

        public IBindingToSyntax<T> Bind<T>()
        {
            return Add(new Binding<T>(_kernel, typeof(T)));
        }

        public IBindingToSyntax<object> Bind(params Type[] services)
        {
            // Only the first type passed gets the binding in this stub and the rest are ignored,
            // whereas Ninject binds every type given to the one binding.
            return Add(new Binding<object>(_kernel, services[0]));
        }

        private Binding<T> Add<T>(Binding<T> binding)
        {
            Bindings.Add(binding);
            return binding;
        }
    }

    internal class Binding
    {
        private object _instance;

        public Func<IContext, object> Provider { get; set; }

        public bool IsSingleton { get; set; }

        public object GetInstance(IContext context)
        {
            if (!IsSingleton)
            {
                return Provider(context);
            }

            return _instance ?? (_instance = Provider(context));
        }
    }

    internal class Binding<T> : IBindingToSyntax<T>, IBindingInSyntax<T>, IBinding
    {
        private readonly Binding _binding = new Binding();

        public Binding(StandardKernel kernel, Type service)
        {
            Service = service;
            _binding.Provider = context => kernel.Create(service);
            // A later binding for the same service replaces the earlier one here, whereas Ninject
            // keeps both and throws when that service is resolved.
            kernel.AddBinding(service, _binding);
            Kernel = kernel;
        }

        private StandardKernel Kernel { get; set; }

        public Type Service { get; private set; }

        public IBindingInSyntax<T> To<TImplementation>() where TImplementation : T
        {
            _binding.Provider = context => Kernel.Create(typeof(TImplementation));
            return this;
        }

        public IBindingInSyntax<T> ToMethod(Func<IContext, T> method)
        {
            _binding.Provider = context => method(context);
            return this;
        }

        public void InSingletonScope()
        {
            _binding.IsSingleton = true;
        }
    }
}

namespace Ninject.Planning.Bindings
{
    public interface IBinding
    {
        Type Service { get; }
    }
}

namespace Ninject.Syntax
{
    public interface IBindingToSyntax<T>
    {
        IBindingInSyntax<T> To<TImplementation>() where TImplementation : T;

        IBindingInSyntax<T> ToMethod(Func<IContext, T> method);
    }

    public interface IBindingInSyntax<T>
    {
        void InSingletonScope();
    }
}
