/*
 * Pairs a Behaviour with an integer count.
 */
using NorleLor.Models.StandardModels;

namespace NorleLor.Models.Reporting
{
    public class ClassBehaviourReport
    {
        public Behaviour Behaviour { get; set; }
        public int Count { get; set; }
    }
}
