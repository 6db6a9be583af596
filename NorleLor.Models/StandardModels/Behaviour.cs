/*
 * Defines one behaviour within a category, chosen by BehaviourCategoryId. It carries a points
 * value, an icon, a sort order and flags for active, true-colour display, user edits and
 * detention.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class Behaviour
    {
        public Guid Id { get; set; }
        public Guid BehaviourCategoryId { get; set; }
        /// <summary>
        /// A plain int, so the type itself allows negative values as well as zero.
        /// </summary>
        public int Points { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public int Order { get; set; }

        public bool IsActive { get; set; }
        public bool ShowTrueColour { get; set; }
        public bool IsUserEdited { get; set; }
        public bool IsDetention { get; set; }
    }
}
