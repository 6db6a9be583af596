/*
 * Describes a year for the web by id and name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace NorleLor.Models.WebModels
{
    public class WebYear
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
