using System;

namespace NorleLor.Logic.SpecialEvents
{
    /// <summary>
    /// Ids of the star behaviours, which make a pupil a star and are left out of the charts
    /// </summary>
    public static class SpecialBehaviourIds
    {
        /// <summary>
        /// Static readonly fixes the array reference, but its elements can still be reassigned.
        /// </summary>
        public static readonly Guid[] Ids = new Guid[]
        {
            new Guid("00000000-0000-0000-0000-000000000002"),
        };
    }
}
