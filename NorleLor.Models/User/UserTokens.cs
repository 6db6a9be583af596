/*
 * Holds an access token, a refresh token and the token expiry, plus flags to report a missing
 * connection or an error.
 */
using System;

namespace NorleLor.Models.User
{
    public class UserTokens
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime TokenExpiry { get; set; }

        public bool NoConnection { get; set; }
        public bool IsError { get; set; }
    }
}
