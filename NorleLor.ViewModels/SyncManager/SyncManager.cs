using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Logic.SyncTime.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Models.WebModels;
using NorleLor.ViewModels.SyncManager.Interfaces;

namespace NorleLor.ViewModels.SyncManager
{
    /// <summary>
    /// The school edition's sync with the web API. A sync checks the connection, uploads what was logged since the last
    /// sync (the recent event queue with its applied behaviours and detentions, the pupils' current behaviours, the
    /// completed incident reports) and clears what went up, then downloads the teacher's data and the school's settings,
    /// stores them and keeps the time as the last sync. Refreshing all data replaces the local data with the downloaded
    /// data; a timed sync keeps it in step. With no connection, or when an upload or a download fails, the sync stops
    /// there: nothing more is cleared or stored, and the queue waits for the next sync.
    /// </summary>
    public class SyncManager : ISyncManager
    {
        #region Fields

        /// <summary>
        /// 300 seconds, so a timed sync every five minutes.
        /// </summary>
        private const int SYNC_INTERVAL_SECONDS = 300;
        private const int THIRTY_SECONDS = 30;

        private readonly ISyncError _syncError;
        private readonly IHttpGetEvents _getData;
        private readonly IHttpGetBehaviourCategories _getCategories;
        private readonly IHttpGetBehaviours _getBehaviours;
        private readonly IHttpGetIcons _getIcons;
        private readonly IHttpUploadAppliedBehaviours _uploadData;
        private readonly IHttpUploadPupils _uploadPupils;
        private readonly IHttpUploadIncidentReports _uploadIncidentReports;
        private readonly IClearUploads _clearUploads;
        private readonly IStoreTeacherData _storeTeacherData;
        private readonly IStoreApplicationSettings _storeSettings;
        private readonly ISetSyncTime _setSyncTime;
        /// <summary>
        /// One permit, so syncs queue behind each other rather than overlap.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);
        private Timer _timer;
        private SynchronizationContext _context;

        #endregion

        public event EventHandler SyncStartedHandler;

        public event EventHandler SyncCompletedHandler;

        public event EventHandler HasRefreshAllDataHandler;

        public SyncManager(
            ISyncError syncError,
            IHttpGetEvents getData,
            IHttpGetBehaviourCategories getCategories,
            IHttpGetBehaviours getBehaviours,
            IHttpGetIcons getIcons,
            IHttpUploadAppliedBehaviours uploadData,
            IHttpUploadPupils uploadPupils,
            IHttpUploadIncidentReports uploadIncidentReports,
            IClearUploads clearUploads,
            IStoreTeacherData storeTeacherData,
            IStoreApplicationSettings storeSettings,
            ISetSyncTime setSyncTime)
        {
            _syncError = syncError;
            _getData = getData;
            _getCategories = getCategories;
            _getBehaviours = getBehaviours;
            _getIcons = getIcons;
            _uploadData = uploadData;
            _uploadPupils = uploadPupils;
            _uploadIncidentReports = uploadIncidentReports;
            _clearUploads = clearUploads;
            _storeTeacherData = storeTeacherData;
            _storeSettings = storeSettings;
            _setSyncTime = setSyncTime;
        }

        #region ISyncManager

        /// <summary>
        /// Refreshes all data (after a school sign-in that asks for it) or else syncs now
        /// </summary>
        public async void InitAsync(bool isGetInitData)
        {
            if (isGetInitData)
            {
                await GetInitData();
            }
            else
            {
                await SyncNowAsync();
            }
        }

        /// <summary>
        /// Syncs and replaces the local data with the downloaded data; true when it was stored
        /// </summary>
        public Task<bool> GetInitData()
        {
            return SyncAsync(true);
        }

        public Task SyncNowAsync()
        {
            return SyncAsync(false);
        }

        /// <summary>
        /// Starts the timed sync, on the thread it is started from (the window's, in the program)
        /// </summary>
        public void Start()
        {
            // A second Start does nothing and keeps the first captured context.
            if (_timer != null)
            {
                return;
            }

            // Null when started from a thread without a context. The ticks then sync on the
            // timer's thread.
            _context = SynchronizationContext.Current;
            _timer = new Timer(OnTimerTick, null, TimeSpan.FromSeconds(SYNC_INTERVAL_SECONDS), TimeSpan.FromSeconds(SYNC_INTERVAL_SECONDS));
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// The next timed sync comes a whole interval from now
        /// </summary>
        public void ResetSync()
        {
            // Does nothing before Start or after Stop.
            _timer?.Change(TimeSpan.FromSeconds(SYNC_INTERVAL_SECONDS), TimeSpan.FromSeconds(SYNC_INTERVAL_SECONDS));
        }

        /// <summary>
        /// The next timed sync comes in thirty seconds
        /// </summary>
        public void SetThirtySecondTimer()
        {
            // Only the first tick comes after 30 seconds. The period stays 300 seconds.
            _timer?.Change(TimeSpan.FromSeconds(THIRTY_SECONDS), TimeSpan.FromSeconds(SYNC_INTERVAL_SECONDS));
        }

        #endregion

        #region Sync

        private void OnTimerTick(object state)
        {
            if (_context != null)
            {
                // Post queues the sync on the captured thread, and the timer's thread does not
                // wait for it.
                _context.Post(s => SyncFireAndForget(), null);
            }
            else
            {
                SyncFireAndForget();
            }
        }

        private async void SyncFireAndForget()
        {
            await SyncNowAsync();
        }

        private async Task<bool> SyncAsync(bool isRefreshAll)
        {
            // one sync at a time
            await _syncLock.WaitAsync();
            // Raised only once the lock is held, so each started is paired with the completed of
            // the same sync.
            OnSyncStarted();

            try
            {
                // Short-circuits in order. With no connection nothing is uploaded, and if an
                // upload fails nothing is downloaded.
                if (!await _syncError.HasConnectionAsync() || !await UploadAsync() || !await DownloadAsync(isRefreshAll))
                {
                    return false;
                }

                // Reached only when the connection, every upload and every download succeeded.
                await _setSyncTime.SetLastSyncTimeAsync();

                if (isRefreshAll)
                {
                    OnHasRefreshAllData();
                }

                return true;
            }
            finally
            {
                // Runs on every path, including failure and exceptions. The lock is free before
                // completed is raised, so a sync started from that handler can take it.
                _syncLock.Release();
                OnSyncCompleted();
            }
        }

        /// <summary>
        /// Uploads what was logged since the last sync, then clears the queue and the completed incident reports
        /// </summary>
        private async Task<bool> UploadAsync()
        {
            // All three must succeed before anything is cleared. Any false leaves the queue and
            // the reports for the next sync.
            if (!await _uploadData.UploadDataAsync() || !await _uploadPupils.UploadPupilsAsync() ||
                !await _uploadIncidentReports.UploadCompletedIncidentReportsAsync())
            {
                return false;
            }

            await _clearUploads.ClearRecentEventLog();
            await _clearUploads.ClearCompleteIncidentReports();
            return true;
        }

        /// <summary>
        /// Downloads the teacher's data and the school's settings and stores them: replaced when refreshing all, else kept in step
        /// </summary>
        private async Task<bool> DownloadAsync(bool isRefreshAll)
        {
            // All three downloads are fetched before anything is stored.
            DownloadModel data = await _getData.GetDataAsync();
            IEnumerable<BehaviourCategory> categories = await _getCategories.GetBehaviourCategoriesAsync();
            IEnumerable<BehaviourDetentionGroup> detentionGroups = await _getBehaviours.GetDetentionGroupsAsync();

            // a download that did not come stores nothing, so that it empties nothing
            if (data == null || categories == null || detentionGroups == null)
            {
                return false;
            }

            // Categories are replaced in both modes.
            await _storeSettings.StoreBehaviourCategoriesAsync(categories);

            if (isRefreshAll)
            {
                await _storeSettings.StoreBehavioursAsync(data.Behaviours);
                await _storeSettings.StoreDetentionGroupsAsync(detentionGroups);
                await _storeTeacherData.StoreClassesAsync(data.Classes);
                await _storeTeacherData.StorePupilsAsync(data.Students);
                await _storeTeacherData.StoreClassPupilAssociationsAsync(data.ClassStudents);
            }
            else
            {
                await _storeSettings.CheckBehavioursIntegrity(data.Behaviours);
                await _storeSettings.CheckDetentionGroupIntegrity(detentionGroups);
                await _storeTeacherData.StoreAndCheckClassesAsync(data.Classes);
                await _storeTeacherData.StoreAndCheckPupilsAsync(data.Students);
                await _storeTeacherData.StoreAndCheckPupilAssociationAsync(data.ClassStudents);
            }

            // Stored the same way in both modes.
            await _storeSettings.StoreClassBehavioursAsync(data.ClassBehaviours);
            await _storeSettings.StoreIncidentSettings(data.Locations, data.Triggers, data.Motives, data.Actions, data.PhysicalRestraintDropdownItems);
            await _storeSettings.StoreBehaviourStepDownModeAsync(await _getBehaviours.GetStepDownModeAsync());
            await _storeSettings.StoreIsConsolidatePupilEventsAsync(await _getBehaviours.GetIsConsolidateAllPupilEvents());

            // the events before their applied behaviours and detentions
            await _storeTeacherData.StoreEventsAsync(data.Events);
            await _storeTeacherData.StoreAppliedBehavioursAsync(data.AppliedBehaviours);
            await _storeTeacherData.StoreAppliedDetentionsAsync(data.AppliedDetentions);

            // Comes after all the data is stored. Its result does not affect the return value.
            await _getIcons.DownloadIconsAsync();
            return true;
        }

        #endregion

        #region Events

        private void OnSyncStarted()
        {
            // The sender is always null.
            SyncStartedHandler?.Invoke(null, EventArgs.Empty);
        }

        private void OnSyncCompleted()
        {
            SyncCompletedHandler?.Invoke(null, EventArgs.Empty);
        }

        private void OnHasRefreshAllData()
        {
            HasRefreshAllDataHandler?.Invoke(null, EventArgs.Empty);
        }

        #endregion
    }
}
