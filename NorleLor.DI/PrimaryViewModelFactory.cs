using Ninject;
using NorleLor.DI.StandardSetup;
using NorleLor.ViewModels;
using NorleLor.ViewModels.Interfaces;

namespace NorleLor.DI
{
    public static class PrimaryViewModelFactory
    {
        private static StandardKernel _standardkernel;

        /// <summary>
        /// Runs once before either method is first used, so every caller shares this one kernel.
        /// </summary>
        static PrimaryViewModelFactory()
        {
            _standardkernel = new StandardKernel(new VersionOneKernelSetupModule());
        }

        /// <summary>
        /// Obtains the container so further classes can be bound or resolved by other modules.
        /// </summary>
        public static StandardKernel GetKernel()
        {
            return _standardkernel;
        }

        public static IPrimaryCompositeViewModel GetPrimaryViewModel()
        {
            // Bindings added through GetKernel also apply to this lookup.
            return _standardkernel.Get<IPrimaryCompositeViewModel>();
        }
    }
}
