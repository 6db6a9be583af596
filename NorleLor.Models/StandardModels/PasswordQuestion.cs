/*
 * Stores a question and its answer for a user identified by a string UserId.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class PasswordQuestion
    {
        public Guid Id { get; set; }
        public string UserId { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
    }
}
