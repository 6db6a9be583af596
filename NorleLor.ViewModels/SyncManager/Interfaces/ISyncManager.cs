/*
 * Contract for a sync component that can be initialised, started, stopped, reset or run
 * immediately, and that exposes events for sync start, sync completion and full data refresh.
 */
using System.Threading.Tasks;

namespace NorleLor.ViewModels.SyncManager.Interfaces
{
    public interface ISyncManager
    {
        void InitAsync(bool isGetInitData);

        /// <summary>
        /// The initial data fetch reports its outcome as a bool.
        /// </summary>
        Task<bool> GetInitData();

        void Stop();

        void Start();

        Task SyncNowAsync();

        void SetThirtySecondTimer();

        void ResetSync();
        event System.EventHandler SyncStartedHandler;

        event System.EventHandler SyncCompletedHandler;

        event System.EventHandler HasRefreshAllDataHandler;
    }
}
