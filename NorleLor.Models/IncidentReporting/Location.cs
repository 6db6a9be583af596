/*
 * Names one location that belongs to an organisation and is keyed by a Guid.
 */
using System;

namespace NorleLor.Models.IncidentReporting
{
    public class Location
    {
        public Guid Id { get; set; }
        public Guid OrganisationId { get; set; }
        public string Name { get; set; }
    }
}
