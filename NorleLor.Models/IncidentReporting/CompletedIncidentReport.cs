/*
 * Data shapes for a finished incident report, keyed by an integer Id. The report gathers the
 * incident, its lead-up entries, the teacher, the chosen settings and any physical reports. None
 * of these types holds any logic.
 */
using System;
using System.Collections.Generic;

namespace NorleLor.Models.IncidentReporting
{
    public class CompletedIncidentReport
    {
        public Int32 Id { get; set; }
        public string Name { get; set; }
        public DateTime DateOfIncident { get; set; }
        /// <summary>
        /// Incident and LeadUp have the same fields, including Time as text, while DateOfIncident
        /// on the report is a DateTime.
        /// </summary>
        public Incident Incident { get; set; }
        public IEnumerable<LeadUp> LeadUp { get; set; }
        public string OthersInvolved { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Groups the four chosen option Guids that UpdateIncidentReport holds as flat properties
        /// with the same names.
        /// </summary>
        public Settings Settings { get; set; }
        public IncidentTeacher Teacher { get; set; }

        public Boolean PhysicalRestraintUsed { get; set; }
        /// <summary>
        /// Sits next to the PhysicalRestraintUsed flag; nothing in these types ties the two
        /// together.
        /// </summary>
        public IEnumerable<PhysicalReport> PhysicalReports { get; set; }
    }
    public class Incident
    {
        public Int32 Id { get; set; }
        public string Name { get; set; }
        public string Time { get; set; }
        public string CategoryName { get; set; }
        public string Colour { get; set; }
        public string Icon { get; set; }  
    }

    public class LeadUp
    {
        public Int32 Id { get; set; }
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string Time { get; set; }
        public string Colour { get; set; }
        public string Icon { get; set; }
    }

    /// <summary>
    /// Location, motive, action and trigger choices are held only as Guids, each of which matches
    /// the Id type of the Location, Motive, Action and Trigger models.
    /// </summary>
    public class Settings
    {
        public Guid LocationId { get; set; }
        public Guid MotiveId { get; set; }
        public Guid ActionId { get; set; }
        public Guid TriggerId { get; set; }
    }

    public class IncidentTeacher
    {
        public string Name{ get; set; }
    }
}
