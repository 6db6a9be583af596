/*
 * Groups everything a client receives in one transfer. This covers behaviours and class links,
 * classes, students and their class membership, events with their applied behaviours and
 * detentions, and the incident-report lookup lists. Every member is a sequence and can be null
 * until it is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using NorleLor.Models.StandardModels;
using NorleLor.Models.IncidentReporting;

namespace NorleLor.Models.WebModels
{
    public class DownloadModel
    {
        public IEnumerable<Behaviour> Behaviours { get; set; }
        public IEnumerable<ClassBehaviour> ClassBehaviours { get; set; }
        public IEnumerable<StandardModels.Class> Classes { get; set; }

        public IEnumerable<ClassStudent> ClassStudents { get; set; }
        public IEnumerable<Student> Students { get; set; }

        public IEnumerable<Event> Events { get; set; }
        public IEnumerable<AppliedBehaviour> AppliedBehaviours { get; set; }
        public IEnumerable<AppliedDetention> AppliedDetentions { get; set; }

        public IEnumerable<Trigger> Triggers { get; set; }
        public IEnumerable<Motive> Motives { get; set; }
        public IEnumerable<Location> Locations { get; set; }
        /// <summary>
        /// Qualified with its namespace because the using System directive also brings in
        /// System.Action, and the unqualified name would be ambiguous.
        /// </summary>
        public IEnumerable<IncidentReporting.Action> Actions { get; set; }
        public IEnumerable<PhysicalRestraintDropdownItem> PhysicalRestraintDropdownItems { get; set; }
    }
}
