using System;
using System.IO;
using NorleLor.MessageCentre;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TracktItLights.Tests
{
    /// <summary>
    /// Points the user's folders (documents, pictures, local application data with the database) at a new temporary folder
    /// and starts a new message centre, so that each test has a program of its own
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string Folder;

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
        }

        public virtual void Dispose()
        {
            new MessageCentreFactory().Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
