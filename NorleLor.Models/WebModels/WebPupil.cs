/*
 * Carries a pupil's id and first and last names, nothing more.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace NorleLor.Models.WebModels
{
    public class WebPupil
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
