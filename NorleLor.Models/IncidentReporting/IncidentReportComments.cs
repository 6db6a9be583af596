/*
 * Holds the free-text comments for a report, one string each for the general, location, trigger,
 * motive, action, lead-up and incident sections.
 */
namespace NorleLor.Models.IncidentReporting
{
    public class IncidentReportComments
    {
        public string GeneralComment { get; set; }
        public string LocationComment { get; set; }
        public string TriggerComment { get; set; }
        public string MotiveComment { get; set; }
        public string ActionComment { get; set; }
        public string LeadUpComment { get; set; }
        public string IncidentComment { get; set; }
    }
}
