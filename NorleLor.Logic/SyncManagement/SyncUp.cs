/*
 * Sends locally stored data to the server and clears local records afterwards, opening a fresh
 * repository from RepositoryFactory for each table inside a using block. The recent uploads and
 * UploadDataAsync choose what to send from the RecentLoggedEvent table, matching its EventId
 * values against Events, AppliedBehaviours and AppliedDetentions. That table must therefore still
 * hold its rows when they run, because clearing it first leaves the recent uploads with nothing to
 * select. Each upload returns true when there is nothing to send, and otherwise returns the result
 * of HttpPost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Models.WebModels;
using NorleLor.Repository;

namespace NorleLor.Logic.SyncManagement
{
    /// <summary>
    /// The class implements every upload interface and both ISyncError events over one injected
    /// HTTP client.
    /// </summary>
    public class SyncUp : IClearUploads, IHttpUploadPupils, IHttpUploadEvents, IHttpUploadAppliedBehaviours, IHttpUploadIncidentReports, ISyncError
    {
        private IHttpVerbs _httpClient;
        public SyncUp(IHttpVerbs httpClient)
        {
            _httpClient = httpClient;
        }



        /// <summary>
        /// Deletes every RecentLoggedEvent. The commit is skipped when the table is already empty.
        /// </summary>
        public async Task ClearRecentEventLog()
        {
            using (var repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                IEnumerable<RecentLoggedEvent> events = await repo.AllAsync();
                if (events.Any())
                {
                    repo.DeleteRange(events);
                    await repo.CommitChangesAsync();
                }
            }
        }
        /// <summary>
        /// Only reports with IsComplete set are removed, which is the same filter
        /// UploadCompletedIncidentReportsAsync sends, so incomplete reports remain stored.
        /// </summary>
        public async Task ClearCompleteIncidentReports()
        {
            using (var repo = new RepositoryFactory<Models.IncidentReporting.IncidentReport>().GetRepository())
            {
                IEnumerable<Models.IncidentReporting.IncidentReport> reps = await repo.FindAllAsync(i => i.IsComplete);
                if (reps.Any())
                {
                    repo.DeleteRange(reps);
                    await repo.CommitChangesAsync();
                }
            }
        }

        /// <summary>
        /// Only the first SchoolSetting row is consulted. If there is no row, or its
        /// IsDisableBehaviourStepDown is false, the method returns true without posting. For
        /// example, with one setting where the flag is true and three students, three Id and
        /// behaviour pairs are posted.
        /// </summary>
        public async Task<bool> UploadPupilsAsync()
        {
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                IEnumerable<SchoolSetting> setting = await repo.AllAsync();
                bool isStepDownEnabled = false;
                if (setting.Any())
                {
                    isStepDownEnabled = setting.First().IsDisableBehaviourStepDown;
                }

                if (!isStepDownEnabled)
                {
                    return true;
                }
            }

            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {

                IEnumerable<Student> students = await repo.AllAsync();
                if (students.Any())
                {
                    // Each student is projected to a new Student carrying only Id and
                    // AppliedBehaviourId, so the posted objects have every other property at its
                    // default.
                    IEnumerable<Student> select = students.Select(a => new Student { Id = a.Id, AppliedBehaviourId = a.AppliedBehaviourId });
                    return await _httpClient.HttpPost(select, "/upload/pupils/currentbehaviours");

                }
                else
                {
                    return true;
                }
            }


        }

        public async Task<bool> UploadRecentEventsAsync()
        {
            IEnumerable<Guid> recentEventIds;

            using (var repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                IEnumerable<RecentLoggedEvent> recentEvents = await repo.AllAsync();
                recentEventIds = recentEvents.Select(e => e.EventId);
            }

            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                var eventQuery = repo.AsQueryable();
                // Events are kept only when their Id is among the recent event ids. With no recent
                // events nothing matches, and the method returns true without posting.
                eventQuery = eventQuery.Where(e => recentEventIds.Any(r => e.Id == r));

                IEnumerable<Event> events = await repo.ExecuteQueryAsync(eventQuery);

                if (!events.Any())
                {
                    return true;
                }
                else
                {
                   return await _httpClient.HttpPost(events, "/upload/events");
                }
            }
        }

        public async Task<bool> UploadRecentAppliedBehavioursAsync()
        {
            IEnumerable<Guid> recentEventIds;

            using (var repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                IEnumerable<RecentLoggedEvent> recentEvents = await repo.AllAsync();
                recentEventIds = recentEvents.Select(e => e.EventId);
            }

            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var query = repo.AsQueryable();

                // Applied behaviours are matched on EventId rather than their own Id, so every
                // behaviour attached to a recently logged event is included.
                query = query.Where(a => recentEventIds.Any(r => a.EventId == r));
                var items = await repo.ExecuteQueryAsync(query);

                if (!items.Any())
                    return true;

                return await _httpClient.HttpPost(items, "/upload/appliedbehaviours");
            } 
        }

        public async Task<bool> UploadRecentAppliedDetentionsAsync()
        {
            IEnumerable<Guid> recentEventIds;

            using (var repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                IEnumerable<RecentLoggedEvent> recentEvents = await repo.AllAsync();
                recentEventIds = recentEvents.Select(e => e.EventId);
            }

            // This method returns early when no events are logged, so the detention repository is
            // never opened. The other recent uploads reach the same true result through an empty
            // query instead.
            if (!recentEventIds.Any())
            {
                return true;
            }

            using (var repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                var query = repo.AsQueryable();

                query = query.Where(a => recentEventIds.Any(r => a.EventId == r));
                var items = await repo.ExecuteQueryAsync(query);

                if (!items.Any())
                    return true;

                return await _httpClient.HttpPost(items, "/upload/applieddetentions");
             
            }
          


        }
        /// <summary>
        /// These events exist for ISyncError and are raised with a null sender.
        /// </summary>
        public event EventHandler NoConnectionHandler;
        public event EventHandler IsErrorHandler;


        private void OnNoConnection()
        {
            NoConnectionHandler?.Invoke(null, EventArgs.Empty);
        }
        private void OnIsError()
        {
            IsErrorHandler?.Invoke(null, EventArgs.Empty);
        }

        public async Task<bool> HasConnectionAsync()
        {
            // This has the same connection check and NoConnectionHandler notification as the
            // download side.
            bool hasConnection = await _httpClient.HasConnectionAsync();
            if (!hasConnection)
            {
                OnNoConnection();
            }

            return hasConnection;

        }
        public async Task<bool> UploadCompletedIncidentReportsAsync()
        {
            using (var repo = new RepositoryFactory<Models.IncidentReporting.IncidentReport>().GetRepository())
            {

                // Every stored report with IsComplete true is posted in one request. Clearing them
                // afterwards is left to ClearCompleteIncidentReports.
                IEnumerable<Models.IncidentReporting.IncidentReport> incidents = await repo.FindAllAsync(i => i.IsComplete == true);
                if (incidents.Any())
                {
                    return  await _httpClient.HttpPost(incidents, "/upload/incidentreports");
                }
                else
                {
                    return true;
                }
            }
        }


        /// <summary>
        /// Builds one UploadModel holding events, applied behaviours and applied detentions, and
        /// posts it in a single request. The events are chosen either by recent event ids or by the
        /// server's last sync time, and the chosen event ids then select the dependent records.
        /// </summary>
        public async Task<bool> UploadDataAsync()
        {
            UploadModel dataToUpload = new UploadModel();
            IEnumerable<Guid> recentEventIds;

            using (var repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                IEnumerable<RecentLoggedEvent> recentEvents = await repo.AllAsync();
                recentEventIds = recentEvents.Select(e => e.EventId);
            }

            // if we have recent events, then just get those, otherwise get anything from last sync date with the server
            if (recentEventIds.Any())
            {
                using (var repo = new RepositoryFactory<Event>().GetRepository())
                {
                    // All events are loaded and filtered in memory with Contains, rather than
                    // through a repository query as the separate uploads do.
                    var allEvents = await repo.AllAsync();

                    // only send the ones that were logged
                    // but send all of the other data that are dependent on this data
                    dataToUpload.AppEvents = allEvents.Where(a => recentEventIds.Contains(a.Id));
                }
            }
            else
            {
                // The server's last sync time for the teacher is fetched only when no recent
                // events are logged.
                TeacherLastSyncTime lastSyncTime = await _httpClient.HttpGet<TeacherLastSyncTime>("/applicationio/getteacherlastsyncdate");
                using (var repo = new RepositoryFactory<Event>().GetRepository())
                {
                    var allEvents = await repo.AllAsync();

                    // only send the newer ones, that were logged
                    // but send all of the other data that are dependent on this data
                    dataToUpload.AppEvents = allEvents.Where(a => a.Time > lastSyncTime.Time);
                    // The empty id list is replaced with the ids of the events just selected, so
                    // the applied behaviour and detention filters below pick up records for those
                    // same events. Distinct drops repeated ids.
                    recentEventIds = dataToUpload.AppEvents.Select(a => a.Id).Distinct();
                }

            }

            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var items = await repo.AllAsync();
                // All applied behaviours are loaded, and only those whose EventId is among the
                // chosen ids are kept.
                dataToUpload.AppAppliedBehaviours = items.Where(a => recentEventIds.Contains(a.EventId));
            }
            using (var repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                var items = await repo.AllAsync();
                // Applied detentions are filtered the same way by EventId, so their event and
                // behaviour data travel together in the model.
                dataToUpload.AppAppliedDetentions = items.Where(a => recentEventIds.Contains(a.EventId));
            }

            // The post is made even when all three collections are empty. The result is the
            // client's HttpPost result.
            return await _httpClient.HttpPost(dataToUpload, "/applicationio/postapplicationdata");
        }
    }
}
