/*
 * Describes a pupil with name parts, points, a star flag and a state held as a plain int. It
 * records one AppliedBehaviourId, and removal is a flag plus a time, as on Class.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class Student
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string MiddleNames { get; set; }
        public string LastName { get; set; }
        public int Points { get; set; }
        public bool IsStar { get; set; }
        public bool IsMarkedForDelete { get; set; }
        /// <summary>
        /// State is an unconstrained int, and this type gives its values no meaning.
        /// </summary>
        public int State { get; set; }
        public Guid AppliedBehaviourId { get; set; }
        public DateTime CreadedOn { get; set; }
        public DateTime MarkedForDeleteOn { get; set; }
    }
}
