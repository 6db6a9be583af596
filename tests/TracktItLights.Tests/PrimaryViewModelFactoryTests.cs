/*
 * Checks the program's composition root. The factory's primary view model and its three panes must
 * have the expected concrete types, and a kernel built from VersionOneKernelSetupModule must
 * resolve every non-generic service the module binds.
 */
using System;
using System.Linq;
using Ninject;
using NorleLor.DI;
using NorleLor.DI.StandardSetup;
using NorleLor.Logic.Functions;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.ViewModels;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The program's root: the DI module builds the whole graph of view models and logic.
    /// </summary>
    public class PrimaryViewModelFactoryTests : TestFolder
    {
        [Fact]
        public void TheFactoryBuildsTheMainViewModelWithItsPanes()
        {
            var primary = Assert.IsType<MainWindowCompositeViewModel>(PrimaryViewModelFactory.GetPrimaryViewModel());

            Assert.IsType<LoginViewModel>(primary.LoginViewModel);
            Assert.IsType<VerticalCompositeViewModel>(primary.VerticalViewModel);
            Assert.IsType<ExtendedCompositeViewModel>(primary.ExtendedViewModel);
        }

        [Fact]
        public void TheKernelResolvesEveryInterfaceTheModuleBinds()
        {
            var module = new VersionOneKernelSetupModule();
            var kernel = new StandardKernel(module);

            // Open generic bindings are skipped, because a type with unfilled type parameters
            // cannot be requested from the kernel.
            foreach (var service in module.Bindings.Select(b => b.Service).Where(s => !s.IsGenericTypeDefinition))
            {
                Assert.IsAssignableFrom(service, kernel.Get(service));
            }

            // Asking for Lazy<IGetClasses> must also work, with its Value built as a ClassManager.
            Assert.IsType<ClassManager>(kernel.Get<Lazy<IGetClasses>>().Value);
        }
    }
}
