/*
 * Describes one logged event by category and behaviour name, and holds its time both as text and
 * as a DateTime.
 */
using System;

namespace NorleLor.Models.IncidentReporting
{
    public class EventDetails
    {
        public string CategoryName { get; set; }
        public string BehaviourName { get; set; }
        public string TimeOfEvent { get; set; }
        public DateTime Time { get; set; }
    }
}
