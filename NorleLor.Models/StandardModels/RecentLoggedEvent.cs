/*
 * Pairs an integer Id with the Guid of an Event.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class RecentLoggedEvent
    {
        public Int32 Id { get; set; }
        public Guid EventId { get; set; }
    }
}
