/*
 * Names one organisation-scoped dropdown option. Unlike Location, Motive and Trigger, it also
 * carries an integer DropDownId.
 */
using System;

namespace NorleLor.Models.IncidentReporting
{
    public class PhysicalRestraintDropdownItem
    {
        public Guid Id { get; set; }
        public Guid OrganisationId { get; set; }
        public string Name { get; set; }
        public int DropDownId { get; set; }
    }
}
