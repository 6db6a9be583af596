/*
 * Describes a class within a year. Deletion is recorded as a flag plus a time rather than by
 * removing the row. CohortId is an int, the same type used by ClassBehaviour.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class Class
    {
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public System.Guid YearId { get; set; }
        public bool IsMarkedForDelete { get; set; }
        public bool IsRegGroup { get; set; }
        public DateTime CreadedOn { get; set; }
        public DateTime MarkedForDeleteOn { get; set; }
        public int CohortId { get; set; }
    }
}
