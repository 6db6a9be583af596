/*
 * Links a behaviour to a cohort by an integer CohortId.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class ClassBehaviour
    {
        public Int32 Id { get; set; }
        public Guid BehaviourId { get; set; }
        public Int32 CohortId { get; set; }
    }
}
