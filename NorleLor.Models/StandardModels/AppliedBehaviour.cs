/*
 * Links a student and a behaviour to an Event, holding both the EventId and an Event reference.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class AppliedBehaviour
    {
        public Guid Id { get; set; }
        public Guid EventId { get; set; }
        public Event Event { get; set; }
        public Guid StudentId { get; set; }
        public Guid BehaviourId { get; set; }
    }
}
