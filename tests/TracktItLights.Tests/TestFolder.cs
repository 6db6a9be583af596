using System;
using System.IO;
using Ninject;
using NorleLor.DI.StandardSetup;
using NorleLor.MessageCentre;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TracktItLights.Tests
{
    /// <summary>
    /// Points the user's folders (documents, pictures, local application data with the database) at a new temporary folder
    /// and starts a new message centre and a new kernel of the program's module, so that each test has a program of its own
    /// (the view models that subscribe to the message centre are singletons of their kernel)
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string Folder;

        /// <summary>
        /// The logic classes and view models, taken as the program takes them: Kernel.Get&lt;IInterface&gt;()
        /// </summary>
        protected readonly IKernel Kernel;

        protected TestFolder()
        {
            Folder = Path.Combine(Path.GetTempPath(), "tracktitlights-tests", Guid.NewGuid().ToString("N"));
            foreach (var folder in new[] { "Documents", "Pictures", "data" })
            {
                Directory.CreateDirectory(Path.Combine(Folder, folder));
            }

            Environment.SetEnvironmentVariable("HOME", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            new MessageCentreFactory().Dispose();
            Kernel = new StandardKernel(new VersionOneKernelSetupModule());
        }

        public virtual void Dispose()
        {
            new MessageCentreFactory().Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
