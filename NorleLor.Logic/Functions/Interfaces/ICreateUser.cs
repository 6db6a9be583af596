using System;
using System.Security;
using System.Threading.Tasks;
using NorleLor.Models.User;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface ICreateUser
    {
        /// <summary>
        /// This function checks to see if there are any users in the database. It returns true if a user exists, or false if no user exists.
        /// </summary>
        bool DoUsersExist();

        Task<string> CreateUserAsync(string userName, SecureString password);

        /// <summary>
        /// Extended overload; questions and answers arrive as two separate arrays, and the password
        /// stays a SecureString in both overloads.
        /// </summary>
        Task<string> CreateUserAsync(string userName, string emailAddress, string schoolName, SecureString password, string[] questions, string[] answers);

        Task<bool> UpdateUserTokensAsync(string userName, UserDetails teacherDetails, string accessToken, string refreshToken, DateTime expiry);

        /// <summary>
        /// Takes no user name, unlike UpdateUserTokensAsync.
        /// </summary>
        Task<UserTokens> GetUserTokensAsync();
    }
}
