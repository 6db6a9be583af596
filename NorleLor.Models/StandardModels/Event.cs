/*
 * A logged event for a class and a teacher at a given time, which AppliedBehaviour and
 * AppliedDetention refer to by EventId.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class Event
    {
        public Guid Id { get; set; }
        public Guid ClassId { get; set; }
        public Guid TeacherId { get; set; }
        public DateTime Time { get; set; }
        public bool IsDetention { get; set; }
    }
}
