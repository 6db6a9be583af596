/*
 * Names a year within a school, identified by SchoolId.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class Year
    {
        public Guid Id { get; set; }
        public Guid SchoolId { get; set; }
        public string Name { get; set; }
    }
}
