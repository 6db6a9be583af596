/*
 * Incident report entity keyed by a Guid that refers to the pupil, teacher, incident and chosen
 * options by Guid. Properties marked NotMapped are excluded from data mapping by frameworks that
 * honour that attribute, so they exist only in memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorleLor.Models.IncidentReporting
{
    public class IncidentReport
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Not stored, and typed as an Int32 like the Id of CompletedIncidentReport and
        /// UpdateIncidentReport.
        /// </summary>
        [NotMapped]
        public Int32 CompletedId { get; set; }
        public string Name { get; set; }
        public Guid PupilId { get; set; }
        public DateTime DateOfIncident { get; set; }
        public DateTime DateOfReport { get; set; }
        public Guid TeacherId { get; set; }
        public string TeacherName { get; set; }

        /// <summary>
        /// Lead-up is held twice as plain text, in LeadUp and in LeadUpJson, with no check in this
        /// type that the two agree.
        /// </summary>
        public string LeadUp { get; set; }
        public string LeadUpJson { get; set; }
        /// <summary>
        /// The incident has both a Guid and a text value, unlike the options below, which are Guids
        /// only.
        /// </summary>
        public Guid IncidentId { get; set; }
        public string Incident { get; set; }
        public Guid Location { get; set; }
        public Guid Trigger { get; set; }
        public Guid PossibleMotive { get; set; }
        public Guid ActionTaken { get; set; }
        public Guid RequestAction { get; set; }
        public string OthersInvolved { get; set; }
        public string Comment { get; set; }
        public bool IsComplete { get; set; }
        /// <summary>
        /// Not stored, so any deleted state set here is lost unless other code acts on it.
        /// </summary>
        [NotMapped]
        public bool IsDeleted { get; set; }

        public bool PhysicalRestraintUsed { get; set; }
        /// <summary>
        /// Not stored with the report; each PhysicalReport carries its own IncidentReportId back to
        /// this Id.
        /// </summary>
        [NotMapped]
        public IEnumerable<PhysicalReport> PhysicalReports { get; set; }
    }
}
