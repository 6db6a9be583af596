/*
 * Links a student to a class. Removal is recorded as a flag plus a time, in the same way as Class
 * and Student.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class ClassStudent
    {
        public Guid Id { get; set; }
        public Guid StudentId { get; set; }
        public Guid ClassId { get; set; }
        public Boolean IsMarkedForDelete { get; set; }
        public DateTime CreadedOn { get; set; }
        public DateTime MarkedForDeleteOn { get; set; }
    }
}
