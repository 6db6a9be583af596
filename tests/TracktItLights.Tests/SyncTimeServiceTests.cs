using System;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Logic.SyncTime.Interfaces;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// J22: the last sync time the account panel shows, through SyncTimeService
    /// </summary>
    public class SyncTimeServiceTests : TestFolder
    {
        [Fact]
        public async Task J22_TheLastSyncTimeIsSetAndRead()
        {
            var syncTime = Kernel.Get<IGetSyncTime>();
            await Kernel.Get<IStoreApplicationSettings>().StoreBehaviourStepDownModeAsync(false);
            Assert.Equal(DateTime.MinValue, await syncTime.GetLastSyncTimeAsync());

            var before = DateTime.UtcNow;
            await Kernel.Get<ISetSyncTime>().SetLastSyncTimeAsync();
            var last = await syncTime.GetLastSyncTimeAsync();

            Assert.InRange(last, before, DateTime.UtcNow);
        }
    }
}
