/*
 * Links a class to a year by their Guids.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class YearClass
    {
        public Guid Id { get; set; }
        public Guid ClassId { get; set; }
        public Guid YearId { get; set; }
    }
}
