using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;

namespace NorleLor.Logic.SyncManagement
{
    /// <summary>
    /// Takes the teacher's classes, pupils and events from the cloud API and stores them in the local database.
    /// A Store method replaces the local rows with the downloaded ones; a StoreAndCheck method keeps them in step
    /// (removes the ones no longer downloaded, adds the new ones, updates the changed ones). A null download stores nothing.
    /// </summary>
    public class TeacherDataManager : IStoreTeacherData
    {
        /// <summary>
        /// Replace the local classes with the downloaded ones
        /// </summary>
        public Task StoreClassesAsync(IEnumerable<Class> classes)
        {
            // An empty list empties the table; a null one leaves it untouched.
            return ReplaceAsync(classes);
        }

        /// <summary>
        /// Keep the local classes in step with the downloaded ones
        /// </summary>
        public Task StoreAndCheckClassesAsync(IEnumerable<Class> classes)
        {
            // Id is the match key and is never copied; fields not set below keep their local
            // values.
            return CheckAsync(classes, c => c.Id, (local, c) =>
            {
                local.Name = c.Name;
                local.YearId = c.YearId;
                local.IsRegGroup = c.IsRegGroup;
                local.CohortId = c.CohortId;
                local.CreadedOn = c.CreadedOn;
                local.IsMarkedForDelete = c.IsMarkedForDelete;
                local.MarkedForDeleteOn = c.MarkedForDeleteOn;
            });
        }

        /// <summary>
        /// Replace the local pupils with the downloaded ones
        /// </summary>
        public Task StorePupilsAsync(IEnumerable<Student> pupils)
        {
            return ReplaceAsync(pupils);
        }

        /// <summary>
        /// Keep the local pupils in step with the downloaded ones; their points, state and star stay as logged here
        /// </summary>
        public Task StoreAndCheckPupilsAsync(IEnumerable<Student> pupils)
        {
            return CheckAsync(pupils, p => p.Id, (local, p) =>
            {
                local.FirstName = p.FirstName;
                local.MiddleNames = p.MiddleNames;
                local.LastName = p.LastName;
                local.CreadedOn = p.CreadedOn;
                local.IsMarkedForDelete = p.IsMarkedForDelete;
                local.MarkedForDeleteOn = p.MarkedForDeleteOn;
            });
        }

        /// <summary>
        /// Replace the local class/pupil associations with the downloaded ones
        /// </summary>
        public Task StoreClassPupilAssociationsAsync(IEnumerable<ClassStudent> associations)
        {
            return ReplaceAsync(associations);
        }

        /// <summary>
        /// Keep the local class/pupil associations in step with the downloaded ones
        /// </summary>
        public Task StoreAndCheckPupilAssociationAsync(IEnumerable<ClassStudent> associations)
        {
            return CheckAsync(associations, a => a.Id, (local, a) =>
            {
                local.ClassId = a.ClassId;
                local.StudentId = a.StudentId;
                local.CreadedOn = a.CreadedOn;
                local.IsMarkedForDelete = a.IsMarkedForDelete;
                local.MarkedForDeleteOn = a.MarkedForDeleteOn;
            });
        }

        /// <summary>
        /// Store the downloaded events that are not stored yet; with removeEvents, the local events of the same dates
        /// (and, through them, their applied behaviours and detentions) are removed first
        /// </summary>
        public async Task StoreEventsAsync(IEnumerable<Event> events, bool removeEvents = false)
        {
            if (events == null)
            {
                return;
            }

            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                var localEvents = await repo.AllAsync();

                if (removeEvents)
                {
                    // Dates come from the downloaded events. With downloads on the 3rd and 5th,
                    // every local event on either day is removed, including ones the download
                    // lacks.
                    var dates = events.Select(e => e.Time.Date).Distinct().ToArray();
                    // Time.Date compares calendar days as stored, with no time-zone conversion.
                    var sameDates = localEvents.Where(e => dates.Contains(e.Time.Date)).ToArray();

                    if (sameDates.Any())
                    {
                        repo.DeleteRange(sameDates);
                        // Deletions are committed before adding, so the re-downloaded copies,
                        // which keep the same ids, can be added back.
                        await repo.CommitChangesAsync();
                        // Without this, the removed ids would still count as local, and the
                        // downloaded copies of those events would be skipped below.
                        localEvents = localEvents.Except(sameDates).ToArray();
                    }
                }

                var localIds = localEvents.Select(e => e.Id).ToArray();
                // Existing events are never updated: a downloaded event whose id is already stored
                // is ignored.
                var newEvents = events.Where(e => !localIds.Contains(e.Id)).ToArray();

                if (newEvents.Any())
                {
                    repo.AddAll(newEvents);
                    await repo.CommitChangesAsync();
                }
            }
        }

        /// <summary>
        /// Store the downloaded applied behaviours that are not stored yet and whose event is stored (store the events first);
        /// with removeAppliedBehaviours, the local applied behaviours of the same dates are removed first
        /// </summary>
        public async Task StoreAppliedBehavioursAsync(IEnumerable<AppliedBehaviour> appliedBehaviours, bool removeAppliedBehaviours = false)
        {
            if (appliedBehaviours == null)
            {
                return;
            }

            Event[] events;
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                // Events are read once and used both for the date lookup and for the event-id
                // filter below.
                events = (await repo.AllAsync()).ToArray();
            }

            var eventIds = events.Select(e => e.Id).ToArray();

            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var localBehaviours = await repo.AllAsync();

                if (removeAppliedBehaviours)
                {
                    // Dates come from the local events the downloads point to. For example, if
                    // downloads refer to E1, stored on Monday, every local behaviour of any Monday
                    // event is removed. A download whose event is not stored adds no date.
                    var downloadedEventIds = appliedBehaviours.Select(a => a.EventId).Distinct().ToArray();
                    var dates = events.Where(e => downloadedEventIds.Contains(e.Id)).Select(e => e.Time.Date).Distinct().ToArray();
                    var sameDateEventIds = events.Where(e => dates.Contains(e.Time.Date)).Select(e => e.Id).ToArray();
                    var sameDates = localBehaviours.Where(a => sameDateEventIds.Contains(a.EventId)).ToArray();

                    if (sameDates.Any())
                    {
                        repo.DeleteRange(sameDates);
                        await repo.CommitChangesAsync();
                        localBehaviours = localBehaviours.Except(sameDates).ToArray();
                    }
                }

                var localIds = localBehaviours.Select(a => a.Id).ToArray();
                // Behaviours whose event is not stored are dropped without notice, and rows
                // already stored are not updated.
                var newBehaviours = appliedBehaviours.Where(a => !localIds.Contains(a.Id) && eventIds.Contains(a.EventId)).ToArray();

                if (newBehaviours.Any())
                {
                    // the event is stored already: add the applied behaviour on its own
                    foreach (var a in newBehaviours)
                    {
                        a.Event = null;
                    }

                    repo.AddAll(newBehaviours);
                    await repo.CommitChangesAsync();
                }
            }
        }

        /// <summary>
        /// Store the downloaded applied detentions that are not stored yet and whose event is stored (store the events first)
        /// </summary>
        public async Task StoreAppliedDetentionsAsync(IEnumerable<AppliedDetention> appliedDetentions)
        {
            if (appliedDetentions == null)
            {
                return;
            }

            Guid[] eventIds;
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                eventIds = (await repo.AllAsync()).Select(e => e.Id).ToArray();
            }

            using (var repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                var localIds = (await repo.AllAsync()).Select(d => d.Id).ToArray();
                var newDetentions = appliedDetentions.Where(d => !localIds.Contains(d.Id) && eventIds.Contains(d.EventId)).ToArray();

                if (newDetentions.Any())
                {
                    foreach (var d in newDetentions)
                    {
                        // As with applied behaviours, the event is already stored, so only the
                        // detention is added; the caller's objects keep Event null afterwards.
                        d.Event = null;
                    }

                    repo.AddAll(newDetentions);
                    await repo.CommitChangesAsync();
                }
            }
        }

        /// <summary>
        /// The incident reporting settings come down with the application settings (IStoreApplicationSettings.StoreIncidentSettings)
        /// and the reports are made here when a red behaviour is logged, so there is nothing of the teacher's to store
        /// </summary>
        public Task StoreIncidentReportingData()
        {
            return Task.CompletedTask;
        }

        #region HELPERS

        /// <summary>
        /// Deletes everything, commits, then adds. The two commits are separate, so if adding fails
        /// the table stays empty.
        /// </summary>
        private static async Task ReplaceAsync<T>(IEnumerable<T> items) where T : class, new()
        {
            if (items == null)
            {
                return;
            }

            using (var repo = new RepositoryFactory<T>().GetRepository())
            {
                var localItems = await repo.AllAsync();

                if (localItems.Any())
                {
                    repo.DeleteRange(localItems);
                    await repo.CommitChangesAsync();
                }

                if (items.Any())
                {
                    repo.AddAll(items);
                    await repo.CommitChangesAsync();
                }
            }
        }

        /// <summary>
        /// Matches by id: local rows missing from items are deleted, matching ones are changed
        /// through update, and the rest are added, all in one commit at the end.
        /// </summary>
        private static async Task CheckAsync<T>(IEnumerable<T> items, Func<T, Guid> id, Action<T, T> update) where T : class, new()
        {
            if (items == null)
            {
                return;
            }

            using (var repo = new RepositoryFactory<T>().GetRepository())
            {
                // ToDictionary throws on two local rows with one id, before anything changes.
                var localItems = (await repo.AllAsync()).ToDictionary(id);
                var ids = items.Select(id).ToArray();

                // the ones that are no longer on the server
                repo.DeleteRange(localItems.Values.Where(l => !ids.Contains(id(l))).ToArray());

                // A duplicate id in items is added twice if new, or updated twice with the last
                // copy winning if stored.
                foreach (var item in items)
                {
                    if (localItems.TryGetValue(id(item), out T local))
                    {
                        update(local, item);
                    }
                    else
                    {
                        repo.Add(item);
                    }
                }

                // One commit covers deletes, updates and adds; an empty items list still deletes
                // every local row.
                await repo.CommitChangesAsync();
            }
        }

        #endregion
    }
}
