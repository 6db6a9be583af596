/*
 * Defines one detention option for a behaviour, with its order, name, icon and points. Two flags
 * indicate whether a day or a lunch/afternoon choice applies, matching the fields on
 * AppliedDetention.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class BehaviourDetentionGroup
    {
        public Guid Id { get; set; }
        public Guid BehaviourId { get; set; }
        public Int32 Order { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public Int32 Points { get; set; }
        public Boolean IsDaySelection { get; set; }
        public Boolean IsLunchAfternoonSelection { get; set; }
    }
}
