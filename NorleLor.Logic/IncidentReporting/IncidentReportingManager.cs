using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;
using NorleLor.Models.StandardModels;
using Newtonsoft.Json;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Models.Reporting;
using NorleLor.Logic.SpecialEvents;
using Action = NorleLor.Models.IncidentReporting.Action;

namespace NorleLor.Logic.IncidentReporting {
    /// <seealso cref="NorleLor.Logic.IncidentReporting.Interfaces.IGetIncidentReports" />
    /// <seealso cref="NorleLor.Logic.IncidentReporting.Interfaces.IDeleteReport" />
    /// <seealso cref="ICreateIncidentReport" />
    /// <seealso cref="ISaveIncidentReport" />
    /// <seealso cref="ICompleteIncidentReport" />
    /// <seealso cref="NorleLor.Logic.IncidentReporting.Interfaces.IGetIncidentReportingOptions" />
    /// <seealso cref="NorleLor.Logic.IncidentReporting.Interfaces.IGetCompletedIncidentReports" />
    public class IncidentReportingManager :
        ICreateIncidentReport,
        ISaveIncidentReport,
        ICompleteIncidentReport,
        IGetIncidentReports,
        IGetIncidentReportingOptions,
        IDeleteReport,
        IGetCompletedIncidentReports,
        IUpdateCompletedIncidentReport {

        /// <summary>
        /// Used here only to look up the teacher name for new reports.
        /// </summary>
        private IGetIncidentDetails _details;
        /// <summary>
        /// Initializes a new instance of the <see cref="IncidentReportingManager"/> class.
        /// </summary>
        /// <param name="details">The details.</param>
        public IncidentReportingManager(IGetIncidentDetails details) {
            _details = details;
        }

        /// <summary>
        /// Creates the incident report.
        /// </summary>
        /// <param name="appliedBehaviourId">The applied behaviour identifier.</param>
        /// <param name="pupilId">The pupil identifier.</param>
        /// <param name="involvedPupilIds">The involved pupil ids.</param>
        /// <param name="teacherId">The teacher identifier.</param>
        public async Task<bool> CreateIncidentReportAsync(Guid appliedBehaviourId, Guid pupilId, IEnumerable<Guid> involvedPupilIds, Guid teacherId) {

            // Creation returns false before anything is written if there is no teacher id, or if
            // the applied behaviour, event, behaviour, category or pupil cannot be found.
            if (teacherId == Guid.Empty) {
                return false;
            }

            IncidentReport report = new IncidentReport();
            AppliedBehaviour appliedBehaviour = await IncidentData.getAppliedBehaviourAsync(appliedBehaviourId);

            if (appliedBehaviour == null) {
                return false;
            }

            Event ev = await IncidentData.getEventAsync(appliedBehaviour.EventId);

            if (ev == null) {
                return false;
            }

            Behaviour behaviour = await IncidentData.getBehaviourAsync(appliedBehaviour.BehaviourId);

            if (behaviour == null) {
                return false;
            }

            BehaviourCategory category = await IncidentData.getBehaviourCategory(behaviour.BehaviourCategoryId);

            if (category == null) {
                return false;
            }

            Student pupil = await IncidentData.getPupilAsync(pupilId);

            if (pupil == null) {
                return false;
            }

            // TimeOfEvent holds a 24-hour display string, for example 14:05, beside the full Time
            // value.
            EventDetails details = new EventDetails() {
                BehaviourName = behaviour.Name,
                CategoryName = category.Name,
                TimeOfEvent = ev.Time.ToString("HH:mm"),
                Time = ev.Time
            };

            report.Incident = JsonConvert.SerializeObject(details);

            // These are the applied behaviours returned for this applied behaviour and pupil.
            var leadUps = await IncidentData.getLastFourAppliedBehaviours(appliedBehaviour, pupilId);

            // With no lead-ups, LeadUpJson is left as the new report has it. GetLeadUpDetails then
            // yields an empty array if that value is null or empty.
            if (leadUps.Any()) {
                List<EventDetails> leadUpDetails = new List<EventDetails>();

                foreach(var leadUp in leadUps) {

                    // A lead-up is left out of the details when its behaviour id is empty or a
                    // special-event id, or when its event, behaviour or category is missing. It
                    // still appears in the LeadUp id list below.
                    if(leadUp.BehaviourId == Guid.Empty || SpecialEventIds.Ids.Contains(leadUp.BehaviourId)) {
                        continue;
                    }

                    var leadUpEv = await IncidentData.getEventAsync(leadUp.EventId);

                    if(leadUpEv == null) {
                        continue;
                    }

                    var leadUpBehaviour = await IncidentData.getBehaviourAsync(leadUp.BehaviourId);

                    if(leadUpBehaviour == null) {
                        continue;
                    }

                    var leadUpCat = await IncidentData.getBehaviourCategory(leadUpBehaviour.BehaviourCategoryId);

                    if(leadUpCat == null) {
                        continue;
                    }
                    
                    leadUpDetails.Add(new EventDetails() {
                        BehaviourName = leadUpBehaviour.Name,
                        CategoryName = leadUpCat.Name,
                        TimeOfEvent = leadUpEv.Time.ToString("HH:mm"),
                        Time = leadUpEv.Time
                    });
                }

                report.LeadUpJson = JsonConvert.SerializeObject(leadUpDetails);
            }

            // LeadUp lists every lead-up id, including skipped ones, each followed by ';'. Two ids
            // give "a;b;".
            StringBuilder leadUpId = new StringBuilder();

            foreach(var lead in leadUps) {
                leadUpId.Append($"{lead.Id};");
            }

            report.LeadUp = leadUpId.ToString();
            report.OthersInvolved = string.Empty;
            leadUpId.Clear();
            report.Name = pupil.FirstName + " " + pupil.LastName;
            report.TeacherName = await _details.GetTeacherNameAsync(teacherId);
            report.PupilId = pupil.Id;
            report.IncidentId = appliedBehaviour.Id;
            // The form choices start as Guid.Empty on a new report.
            report.Location = Guid.Empty;
            report.Trigger = Guid.Empty;
            report.PossibleMotive = Guid.Empty;
            report.ActionTaken = Guid.Empty;
            report.RequestAction = Guid.Empty;
            report.TeacherId = teacherId;
            report.DateOfIncident = ev.Time;
            report.IsComplete = false;
            // Comment starts as serialised empty comments rather than null, so later deserialising
            // gets valid JSON.
            report.Comment = JsonConvert.SerializeObject(new IncidentReportComments());

            // IncidentCreatedHandler fires only when the add succeeds.
            if (await IncidentData.addIncidentReportAsync(report)) {
                OnIncidentCreated();
            }

            // Completion is tried after the add whatever the add returned. The method's result is
            // the completion result alone.
            bool complete = await IncidentData.completeIncidentReport(report.Id);

            if (complete) {
                OnIncidentCompleted();
            }

            return complete;
        }

        /// <summary>
        /// Saves the incident report asynchronous.
        /// </summary>
        /// <param name="report">The report.</param>
        public async Task<bool> SaveIncidentReportAsync(IncidentReport report) {
            return await IncidentData.saveIncidentReportAsync(report);
        }

        /// <summary>
        /// Completes the incident report.
        /// </summary>
        /// <param name="incidentReportId">The incident report identifier.</param>
        public async Task<bool> CompleteIncidentReport(Guid incidentReportId) {
            // IncidentCompletedHandler fires only when completion succeeds.
            bool complete = await IncidentData.completeIncidentReport(incidentReportId);

            if (complete) {
                OnIncidentCompleted();
            }

            return complete;
        }

        /// <summary>
        /// Gets the incident reports asynchronous.
        /// </summary>
        public Task<IEnumerable<IncidentReport>> GetIncidentReportsAsync()
            => IncidentData.getIncidentReports();

        /// <summary>
        /// Gets the triggers asynchronous.
        /// </summary>
        public async Task<IEnumerable<Trigger>> GetTriggersAsync() {
            // Each option list opens its own repository and disposes it once the read finishes.
            using (var repo = new RepositoryFactory<Trigger>().GetRepository())
                return await repo.AllAsync();
        }

        /// <summary>
        /// Gets the motives asynchronous.
        /// </summary>
        public async Task<IEnumerable<Motive>> GetMotivesAsync() {
            using (var repo = new RepositoryFactory<Motive>().GetRepository())
                return await repo.AllAsync();
        }

        /// <summary>
        /// Gets the actions asynchronous.
        /// </summary>
        public async Task<IEnumerable<Action>> GetActionsAsync() {
            using (var repo = new RepositoryFactory<Action>().GetRepository())
                return await repo.AllAsync();
        }

        /// <summary>
        /// Gets the locations asynchronous.
        /// </summary>
        public async Task<IEnumerable<Location>> GetLocationsAsync() {
            using (var repo = new RepositoryFactory<Location>().GetRepository())
                return await repo.AllAsync();
        }

        /// <summary>
        /// Gets the physical dropdowns asynchronous.
        /// </summary>
        public async Task<IEnumerable<PhysicalRestraintDropdownItem>> GetPhysicalDropdownsAsync() {
            using (var repo = new RepositoryFactory<PhysicalRestraintDropdownItem>().GetRepository())
                return await repo.AllAsync();
        }

        /// <summary>
        /// Generates the event log.
        /// </summary>
        /// <param name="report">The report.</param>
        public async Task<EventLogReport> GenerateEventLog(IncidentReport report) {

            // Returns null when the applied behaviour, behaviour, category, event or pupil is
            // missing.
            AppliedBehaviour appliedBehaviour = await IncidentData.getAppliedBehaviourAsync(report.IncidentId);

            if (appliedBehaviour == null) {
                return null;
            }

            Behaviour behaviour = await IncidentData.getBehaviourAsync(appliedBehaviour.BehaviourId);

            if (behaviour == null) {
                return null;
            }

            BehaviourCategory category = await IncidentData.getBehaviourCategory(behaviour.BehaviourCategoryId);
            Event ev = await IncidentData.getEventAsync(appliedBehaviour.EventId);

            Student student = await IncidentData.getPupilAsync(report.PupilId);

            if (category == null || ev == null || student == null) {
                return null;
            }

            // Date converts the event time to local time and formats it with the current culture's
            // short date and time. ToLocalTime treats an Unspecified Kind as UTC.
            return new EventLogReport() {
                BehaviourName = behaviour.Name,
                BehaviourId = behaviour.Id,
                BehaviourOrder = behaviour.Order,
                CategoryOrder = category.Order,
                IsPositive = category.IsPositive,
                CategoryId = category.Id,
                IconName = behaviour.Icon,
                Colour = category.Colour,
                StudentName = student.FirstName + " " + student.LastName,
                Date = ev.Time.ToLocalTime().ToShortDateString() + " " + ev.Time.ToLocalTime().ToShortTimeString(),
                TrueColour = behaviour.ShowTrueColour
            };
        }

        /// <summary>
        /// Occurs when [incident created].
        /// </summary>
        public event EventHandler IncidentCreatedHandler;
        /// <summary>
        /// Occurs when [incident completed].
        /// </summary>
        public event EventHandler IncidentCompletedHandler;

        /// <summary>
        /// Called when [incident created].
        /// </summary>
        private void OnIncidentCreated() {
            // Subscribers get a null sender and EventArgs.Empty, so they cannot tell which manager
            // raised the event.
            IncidentCreatedHandler?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Called when [incident completed].
        /// </summary>
        private void OnIncidentCompleted() {
            IncidentCompletedHandler?.Invoke(null, EventArgs.Empty);
        }

        #region IncidentReport Validation

        /// <summary>
        /// Pupils the exists.
        /// </summary>
        /// <param name="report">The report.</param>
        public async Task<bool> PupilExists(IncidentReport report)
            => await IncidentData.getPupilAsync(report.PupilId) != null;

        #endregion

        #region IDeleteReport implementation

        /// <summary>
        /// Deletes the report asynchronous.
        /// </summary>
        /// <param name="reportId">The report id.</param>
        public async Task DeleteReportAsync(Guid reportId) {
            await IncidentData.deleteReport(reportId);
        }

        #endregion


        #region IGetCompletedIncidentReports implementation

        /// <summary>
        /// Gets the completed incident reports asynchronous.
        /// </summary>
        /// <param name="verbs">IHttpVerbs implementation</param>
        public async Task<IEnumerable<CompletedIncidentReport>> GetCompletedIncidentReportsAsync(IHttpVerbs verbs) {

            // Offline gives null, while a null reply from the service gives an empty array.
            // Callers can tell the two apart.
            if (!await verbs.HasConnectionAsync()) {
                return null;
            }

            IEnumerable<CompletedIncidentReport> reports = await verbs.HttpGet<IEnumerable<CompletedIncidentReport>>("app/incidents/completed");

            if (reports == null) {
                return new CompletedIncidentReport[0];
            }

            return reports;
        }

        #endregion


        #region IUpdateCompletedIncidentReport implemention

        /// <summary>
        /// Updates the completed incident report asynchronous.
        /// </summary>
        /// <param name="verbs">IHttpVerbs implentation</param>
        /// <param name="updateReport">The update report.</param>
        public async Task<bool> UpdateCompletedIncidentReportAsync(IHttpVerbs verbs, UpdateIncidentReport updateReport) {
            return await verbs.HttpPost(updateReport, "app/incidents/update");
        }

        #endregion 

        #region Comment Helper methods


        /// <summary>
        /// Gets the comments from json.
        /// </summary>
        /// <param name="commentsJson">The comments json.</param>
        public IncidentReportComments GetCommentsFromJson(string commentsJson) {
            // Unlike DeserialiseComments, malformed or null JSON throws here.
            return JsonConvert.DeserializeObject<IncidentReportComments>(commentsJson);
        }

        /// <summary>
        /// Comments to json.
        /// </summary>
        /// <param name="comments">The comments.</param>
        public string CommentsToJson(IncidentReportComments comments) {
            return JsonConvert.SerializeObject(comments);
        }

        #endregion

    }
}
