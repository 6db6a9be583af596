using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Ninject;
using NorleLor.DI.StandardSetup;
using NorleLor.MessageCentre;
using NorleLor.Repository;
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
            // A new folder per test, so no test sees another's database or files.
            Folder = Path.Combine(Path.GetTempPath(), "tracktitlights-tests", Guid.NewGuid().ToString("N"));
            foreach (var folder in new[] { "Documents", "Pictures", "data" })
            {
                Directory.CreateDirectory(Path.Combine(Folder, folder));
            }

            // These variables belong to the whole process. That is why test parallelization is
            // turned off for the assembly.
            Environment.SetEnvironmentVariable("HOME", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            // Done before the kernel is built, so its singleton view models subscribe to the new
            // message centre.
            new MessageCentreFactory().Dispose();
            Kernel = new StandardKernel(new VersionOneKernelSetupModule());
        }

        /// <summary>
        /// Appends char by char; an empty text gives an empty SecureString.
        /// </summary>
        internal static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text) secure.AppendChar(c);
            return secure;
        }

        /// <summary>
        /// Waits for what the program does in the background, ten milliseconds a try
        /// </summary>
        protected static async Task Until(Func<bool> condition, int tries = 500)
        {
            // The condition is checked once more after the loop. Running out of tries (about five
            // seconds at 500) fails the test instead of passing silently.
            for (var i = 0; i < tries && !condition(); i++) await Task.Delay(10);
            Assert.True(condition());
        }

        protected static async Task<T[]> ReadAllAsync<T>() where T : class, new()
        {
            using (var repository = new RepositoryFactory<T>().GetRepository())
            {
                // ToArray reads everything before the repository is disposed.
                return (await repository.AllAsync()).ToArray();
            }
        }

        public virtual void Dispose()
        {
            new MessageCentreFactory().Dispose();
            // Deletes the whole folder with the database; the environment variables stay set until
            // the next test sets its own.
            Directory.Delete(Folder, true);
        }
    }
}
