using System;

namespace NorleLor.Logic.SpecialEvents
{
    /// <summary>
    /// Reserved behaviour ids of the events that are not behaviours: the first clears a pupil's colour
    /// </summary>
    public static class SpecialEventIds
    {
        /// <summary>
        /// Order matters: index 0 is the colour-clearing event, so add new ids after it.
        /// </summary>
        public static readonly Guid[] Ids = new Guid[]
        {
            new Guid("00000000-0000-0000-0000-000000000001"),
        };
    }
}
