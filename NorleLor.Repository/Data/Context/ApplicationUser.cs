using System;
using Microsoft.AspNetCore.Identity;

namespace NorleLor.Data.Context
{
    /// <summary>
    /// The local teacher account, with the tokens and teacher details of the school login
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
        public bool IsFirstTimeRun { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Holds DateTime.MinValue until tokens are first saved.
        /// </summary>
        public DateTime AccessTokenExpiry { get; set; }
        public string TeacherId { get; set; }
        public string TeacherName { get; set; }
    }
}
