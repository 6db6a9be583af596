/*
 * Holds the same event log fields as EventLogReport, but Colour is a string rather than a uint,
 * and the field order differs. Code that converts between the two types has to translate the
 * colour; assigning the fields one to one will not work.
 */
using System;


namespace NorleLor.Models.Reporting
{
    public class ServiceEventLogReport
    {
        public string StudentName { get; set; }
        public string IconName { get; set; }
        public Guid CategoryId { get; set; }
        public Guid BehaviourId { get; set; }
        public bool IsPositive { get; set; }
        public string Colour { get; set; }
        public bool TrueColour { get; set; }
        public string BehaviourName { get; set; }
        public int BehaviourOrder { get; set; }
        public int CategoryOrder { get; set; }
        public string Date { get; set; }
        public string TeacherName { get; set; }
    }

}
