using System;
using System.Threading.Tasks;
using NorleLor.Logic.SyncManagement;
using NorleLor.Logic.SyncTime;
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
            var syncTime = new SyncTimeService();
            await new ApplicationDataManager().StoreBehaviourStepDownModeAsync(false);
            Assert.Equal(DateTime.MinValue, await syncTime.GetLastSyncTimeAsync());

            var before = DateTime.UtcNow;
            await syncTime.SetLastSyncTimeAsync();
            var last = await syncTime.GetLastSyncTimeAsync();

            Assert.InRange(last, before, DateTime.UtcNow);
        }
    }
}
