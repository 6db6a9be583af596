/*
 * Records one physical-restraint entry linked to an incident report through IncidentReportId. Guid
 * fields start as Guid.Empty and the text fields shown start as empty strings, so a new instance
 * has no nulls there. Length only ever stores digits; for example, "15 mins" is stored as "15".
 */
using System;
using System.Text.RegularExpressions;

namespace NorleLor.Models.IncidentReporting
{
	public class PhysicalReport 
	{
		public	Guid Id {get; set; } = Guid.Empty;

		public Guid IncidentReportId { get; set; } = Guid.Empty;

        public Guid RestraintUsedId { get; set; } = Guid.Empty;

        public Guid ReasonUsedId { get; set; } = Guid.Empty;

        public Guid DeescelationId { get; set; } = Guid.Empty;

        public string StaffWhoCheckedForInjury  { get; set; }  = "";

        public Guid ParentInformedVia { get; set; } = Guid.Empty;

        public Guid TreatmentGivenId { get; set; }  = Guid.Empty;

        public string Length 
        {
            get 
            {
                return _length;
            }
            set 
            {
                // A value that is already all digits is kept as it is; any other value, including
                // null or empty, has every non-digit removed, so "1,200" becomes "1200" and "abc"
                // becomes "".
                if (Regex.IsMatch(value ?? "", "^[0-9]+$"))
                    _length = value;
                else
                    _length = Regex.Replace(value ?? "", "[^0-9]", "");
            }
        }

        public bool PupilInjured { get; set; }
        public string PupilInjuryDescription { get; set; } = "";

        public bool StaffInjured { get; set; }
        public string StaffInjuryDescription { get; set; } = "";

        public bool PropertyDamaged { get; set; }
        public string PropertyDamageDescription { get; set; } = "";

        public bool ChangesMadeToRiskAssessment { get; set; } 
        public string RiskAssessmentInformed { get; set; } = "";

        /// <summary>
        /// Starts empty, and the setter never stores null, so Length never returns null.
        /// </summary>
        private string _length = "";
    } 
}
