/*
 * Carries the changes to an existing report identified by its integer Id: free text, the restraint
 * flag and its physical reports. The four chosen option Guids sit here as flat properties, not
 * inside a Settings object as they do in CompletedIncidentReport.
 */
using System;
using System.Collections.Generic;

namespace NorleLor.Models.IncidentReporting
{
    public class UpdateIncidentReport
    {
        public Int32 Id { get; set; }
        public string Comments { get; set; }
        public string OthersInvolved { get; set; }

        public Boolean PhysicalRestraintUsed { get; set; }

        public Guid LocationId { get; set; }
        public Guid MotiveId { get; set; }
        public Guid ActionId { get; set; }
        public Guid TriggerId { get; set; }

        public IEnumerable<PhysicalReport> PhysicalReports { get; set; }
    }
}
