// Stand-in for the data of the school's web API and identity server: the shape of school.json, which the
// stand-in loads at start. Rows use the program's model classes (NorleLor.Models) and their property names;
// the few things the program never holds (users, teacher-class assignments, school flags) are declared here.
using System;
using System.Collections.Generic;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;
using Action = NorleLor.Models.IncidentReporting.Action;

namespace NorleLor.WebApi.StandIn
{
    /// <summary>
    /// Everything the stand-in knows about its one school
    /// </summary>
    public class SchoolData
    {
        public School School { get; set; }
        public int TokenLifetimeSeconds { get; set; }
        public List<SchoolUser> Users { get; set; }
        public List<Year> Years { get; set; }
        public List<SchoolClass> Classes { get; set; }
        public List<TeacherClass> TeacherClasses { get; set; }
        public List<Student> Students { get; set; }
        public List<ClassStudent> ClassStudents { get; set; }
        public List<BehaviourCategory> BehaviourCategories { get; set; }
        public List<Behaviour> Behaviours { get; set; }
        public List<ClassBehaviour> ClassBehaviours { get; set; }
        public List<BehaviourDetentionGroup> DetentionGroups { get; set; }
        public List<Location> Locations { get; set; }
        public List<Trigger> Triggers { get; set; }
        public List<Motive> Motives { get; set; }
        public List<Action> Actions { get; set; }
        public List<PhysicalRestraintDropdownItem> PhysicalRestraintDropdownItems { get; set; }
        public List<Event> Events { get; set; }
        public List<AppliedBehaviour> AppliedBehaviours { get; set; }
        public List<AppliedDetention> AppliedDetentions { get; set; }
    }

    /// <summary>
    /// The school's name and its settings (the flags the program downloads)
    /// </summary>
    public class School
    {
        public string Name { get; set; }
        public Guid OrganisationId { get; set; }
        public bool IsSecondarySchool { get; set; }
        public bool IsDisableBehaviourStepDown { get; set; }
        public bool IsConsolidateAllPupilEvents { get; set; }
        public bool IsAllowedMultipleDetentions { get; set; }
    }

    /// <summary>
    /// A user of the identity server; only an active teacher (teacher role, account not expired) gets a teacher id
    /// </summary>
    public class SchoolUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public Guid TeacherId { get; set; }
        public string Name { get; set; }
        public bool IsTeacher { get; set; }
        public DateTime? AccountExpiry { get; set; }

        public bool IsActiveTeacher
        {
            get { return IsTeacher && (AccountExpiry == null || AccountExpiry > DateTime.UtcNow); }
        }
    }

    /// <summary>
    /// A class as the web API serves it: the program's Class and WebClass in one
    /// </summary>
    public class SchoolClass : Class
    {
        public bool IsTemp { get; set; }
        public bool IsXporterClass { get; set; }
    }

    /// <summary>
    /// A teacher's class, permanent or temporary
    /// </summary>
    public class TeacherClass
    {
        public Guid TeacherId { get; set; }
        public Guid ClassId { get; set; }
        public bool IsTemp { get; set; }
    }

    /// <summary>
    /// An uploaded incident report with the server's number; finalised once the teacher has completed it on the server
    /// </summary>
    public class StoredIncidentReport
    {
        public int CompletedId { get; set; }
        public IncidentReport Report { get; set; }
        public bool IsFinalised { get; set; }
    }

    /// <summary>
    /// One line of the usage log (/logging/free, /logging/premium)
    /// </summary>
    public class LoginLogEntry
    {
        public string Kind { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string MachineId { get; set; }
        public DateTime Time { get; set; }
    }
}
