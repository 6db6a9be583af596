/*
 * Describes a class for the web by id and name, with a flag marking it as temporary.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace NorleLor.Models.WebModels
{
    public class WebClass
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsTemp { get; set; }
    }
}
