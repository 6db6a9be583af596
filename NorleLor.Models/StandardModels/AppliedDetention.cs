/*
 * Links a student and a detention group to an Event, and records the selected date and two flags
 * for lunch and afternoon. These flags sit next to the IsDaySelection and
 * IsLunchAfternoonSelection options on BehaviourDetentionGroup.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class AppliedDetention
    {
        public Guid Id { get; set; }
        public Guid EventId { get; set; }
        public Event Event { get; set; }
        public Guid StudentId { get; set; }
        public Guid DetentionGroupId { get; set; }
        public DateTime SelectedDate { get; set; }
        public bool IsLunch { get; set; }
        public bool IsAfternoon { get; set; }
    }
}
