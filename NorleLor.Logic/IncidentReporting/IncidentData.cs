/*
 * Reads and writes incident reports, plus the behaviour, event, category and pupil records they
 * draw on. Every method builds a repository for its entity type from RepositoryFactory, runs one
 * query or one change, and disposes the repository once the awaited work is done, so nothing
 * loaded outlives a call. Both updating methods find the record, change it, call Update and then
 * CommitChangesAsync on the same repository, so the entity being changed is the one that
 * repository loaded. Writes report a missing record as false, and deletes ignore it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.IncidentReporting
{
    static class IncidentData
    {
        /// <summary>
        /// Counts the reports whose IsComplete flag is still false. completeIncidentReport is what
        /// takes a report out of this count.
        /// </summary>
        public async static Task<int> getOutstandingIncidentCounts()
        {
            using (IRepository<IncidentReport> repo = new RepositoryFactory<IncidentReport>().GetRepository())
            {
                return await repo.CountAsync(i => !i.IsComplete);
            }
        }

        public async static Task<AppliedBehaviour> getAppliedBehaviourAsync(Guid appliedBehaviourId)
        {
            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                return await repo.FindAsync(a => a.Id == appliedBehaviourId);
            }
        }

        /// <summary>
        /// Returns every applied behaviour whose Id appears in the given list. A repeated id cannot
        /// return a row twice, because each stored row either matches the predicate or does not. An
        /// empty list makes the predicate false for every row.
        /// </summary>
        public async static Task<IEnumerable<AppliedBehaviour>> getAppliedBehaviourAsync(IEnumerable<Guid> appliedBehaviourIds)
        {
            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                return await repo.FindAllAsync(a => appliedBehaviourIds.Any(id => a.Id == id));
            }
        }

        public async static Task<Behaviour> getBehaviourAsync(Guid behaviourId)
        {
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                return await repo.FindAsync(b => b.Id == behaviourId);
            }
        }

        public async static Task<IEnumerable<Behaviour>> getBehaviourAsync(IEnumerable<Guid> behaviourIds)
        {
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                return await repo.FindAllAsync(b => behaviourIds.Any(id => b.Id == id));
            }
        }

        public async static Task<BehaviourCategory> getBehaviourCategory(Guid categoryId)
        {
            using (IRepository<BehaviourCategory> repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                return await repo.FindAsync(c => c.Id == categoryId);
            }
        }

        /// <summary>
        /// Category version of the same id-list match. Each stored category is returned at most
        /// once, however often its id repeats.
        /// </summary>
        public async static Task<IEnumerable<BehaviourCategory>> getBehaviourCategory(IEnumerable<Guid> categoryIds)
        {
            using (IRepository<BehaviourCategory> repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                return await repo.FindAllAsync(c => categoryIds.Any(id => c.Id == id));
            }
        }

        public async static Task<Student> getPupilAsync(Guid pupilId)
        {
            using (IRepository<Student> repo = new RepositoryFactory<Student>().GetRepository())
            {
                return await repo.FindAsync(p => p.Id == pupilId);
            }
        }

        public async static Task<Event> getEventAsync(Guid eventId)
        {
            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                return await repo.FindAsync(e => e.Id == eventId);
            }
        }

        public async static Task<IEnumerable<Event>> getEventAsync(IEnumerable<Guid> eventIds)
        {
            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                return await repo.FindAllAsync(e => eventIds.Any(id => e.Id == id));
            }
        }

        /// <summary>
        /// Finds up to four of the pupil's applied behaviours that happened earlier on the same
        /// calendar day as the given one, most recent first. The given behaviour's event is loaded
        /// first because its time sets both the day and the cut-off. Example: the given event is at
        /// 14:00 and there are earlier ones that day at 09:00, 10:00, 11:00, 12:00 and 13:00. The
        /// result is 13:00, 12:00, 11:00, 10:00. Another event at 14:00 is left out because the
        /// comparison is strictly earlier.
        /// </summary>
        public async static Task<IEnumerable<AppliedBehaviour>> getLastFourAppliedBehaviours(AppliedBehaviour appliedBehaviour, Guid pupilId)
        {
            var appliedBehaviourEvent = await getEventAsync(appliedBehaviour.EventId);

            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // Ordering comes before Take, so Take(4) keeps the four latest matching rows. The
                // query is only built here and runs inside ExecuteQueryAsync.
                var query = repo.AsQueryable()
                    .OrderByDescending(a => a.Event.Time)
                    .Where(a => a.StudentId == pupilId && a.Event.Time.Date == appliedBehaviourEvent.Time.Date && a.Event.Time < appliedBehaviourEvent.Time)
                    .Take(4);
                return await repo.ExecuteQueryAsync(query);
            }
        }

        public async static Task<IncidentReport> getIncidentReportAsync(Guid incidentReportId)
        {
            using (IRepository<IncidentReport> repo = new RepositoryFactory<IncidentReport>().GetRepository())
            {
                return await repo.FindAsync(i => i.Id == incidentReportId);
            }
        }

        /// <summary>
        /// Copies only the six editable text fields onto the stored report, leaving its flags,
        /// dates and incident JSON as they were. Returns false without saving when no report has
        /// the given Id.
        /// </summary>
        public async static Task<bool> saveIncidentReportAsync(IncidentReport report)
        {
            using (IRepository<IncidentReport> repo = new RepositoryFactory<IncidentReport>().GetRepository())
            {
                IncidentReport local = await repo.FindAsync(i => i.Id == report.Id);
                if (local == null)
                {
                    return false;
                }

                local.Location = report.Location;
                local.Trigger = report.Trigger;
                local.PossibleMotive = report.PossibleMotive;
                local.ActionTaken = report.ActionTaken;
                local.OthersInvolved = report.OthersInvolved;
                local.Comment = report.Comment;

                repo.Update(local);

                await repo.CommitChangesAsync();

                return true;
            }
        }

        /// <summary>
        /// A null report is refused before any repository is opened. Otherwise the report is added
        /// as given, and true is returned once the commit finishes.
        /// </summary>
        public async static Task<bool> addIncidentReportAsync(IncidentReport report)
        {
            if (report == null)
            {
                return false;
            }

            using (IRepository<IncidentReport> repo = new RepositoryFactory<IncidentReport>().GetRepository())
            {
                repo.Add(report);
                await repo.CommitChangesAsync();
                return true;
            }
        }

        /// <summary>
        /// Marks a report as finished and stamps DateOfReport with the current UTC time. Returns
        /// false when the Id is unknown.
        /// </summary>
        public async static Task<bool> completeIncidentReport(Guid incidentReportId)
        {
            using (IRepository<IncidentReport> repo = new RepositoryFactory<IncidentReport>().GetRepository())
            {
                IncidentReport local = await repo.FindAsync(i => i.Id == incidentReportId);
                if (local == null)
                {
                    return false;
                }

                local.DateOfReport = DateTime.UtcNow;
                local.IsComplete = true;
                repo.Update(local);

                await repo.CommitChangesAsync();

                return true;
            }
        }

        public async static Task<IEnumerable<IncidentReport>> getIncidentReports()
        {
            using (IRepository<IncidentReport> repo = new RepositoryFactory<IncidentReport>().GetRepository())
            {
                return await repo.AllAsync();
            }
        }

        /// <summary>
        /// An empty Guid returns before storage is touched, and an Id with no stored report returns
        /// without a commit.
        /// </summary>
        public async static Task deleteReport(Guid id)
        {
            if (id == Guid.Empty)
            {
                return;
            }

            using (IRepository<IncidentReport> repo = new RepositoryFactory<IncidentReport>().GetRepository())
            {
                IncidentReport report = await repo.FindAsync(r => r.Id == id);

                if (report == null)
                {
                    return;
                }

                repo.Delete(report);

                await repo.CommitChangesAsync();
            }
        }
    }
}
