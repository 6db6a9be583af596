using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;

using NorleLor.Models.User;
using NorleLor.Models.StandardModels;
using NorleLor.Data.Context;

namespace NorleLor.Repository.Interfaces
{
    /// <summary>
    /// Interface to the Indentity manager
    /// </summary>
    public interface IUserRepository : IDisposable
    {
        /// <summary>
        /// Creates an empty user
        /// </summary>
        /// <returns>The new user id</returns>
        Task<string> CreateUserAsync(string userName, SecureString password);

        /// <summary>
        /// Aysnc methods to save the user details.
        /// </summary>
        /// <param name="userName">The user name that we are using</param>
        /// <param name="emailAddress">The email address supplied by the user to use if the password needs resetting</param>
        /// <param name="schoolName">The name of the school as supplied by the user</param>
        /// <param name="password">The password using to signin</param>
        /// <param name="questions">An array of questions used to reset the password</param>
        /// <param name="answers">An array of questions used to reset the password</param>
        /// <returns>The new user id, or empty if the creation was not successful</returns>
        Task<string> CreateUserAsync(string userName, string emailAddress, string schoolName, SecureString password, string[] questions, string[] answers, IRepository<PasswordQuestion> repo);

        /// <summary>
        /// Sets the access and refresh tokens for the user. Call this after creating the teacher
        /// </summary>
        /// <param name="userName">The user name of the record we need to change</param>
        /// <param name="accessToken">The passed in server access token</param>
        /// <param name="refreshToken">The passed in server refresh token</param>
        /// <param name="expiry">The date the token expires</param>
        /// <returns>True, if the update was successful</returns>
        Task<bool> UpdateUserTokensAsync(string userName, UserDetails teacherDetails, string accessToken, string refreshToken, DateTime expiry);

        /// <summary>
        /// Sets the access and refresh tokens for the user. Only call this after signing in and the server has returned a new accessToken
        /// </summary>
        /// <param name="accessToken">The passed in server access token</param>
        /// <param name="refreshToken">The passed in server refresh token</param>
        /// <param name="expiry">The date the token expires</param>
        /// <returns>True, if the update was successful</returns>
        Task<bool> UpdateUserTokensAsync(string accessToken, string refreshToken, DateTime expiry);
        
        /// <summary>
        /// Takes no user name, unlike the first UpdateUserTokensAsync, in the same way as the
        /// second overload.
        /// </summary>
        Task<UserTokens> GetUserTokensAsync();

        /// <summary>
        /// Attempts to sign the user in
        /// </summary>
        /// <param name="userName">The user name to sign in with</param>
        /// <param name="password">The password to sign in with</param>
        /// <returns>The user id, or empty if the sign in was not successful</returns>
        Task<string> LoginUserAsync(string userName, SecureString password, bool isFreeVersion);

        /// <summary>
        /// Interface to return if the user is first time run
        /// </summary>
        /// <param name="id">The Id addeded to the database</param>
        /// <returns>Boolean if first time use</returns>
        Task<bool> GetIsFirstTimeUserAsync(string id);

        /// <summary>
        /// Called after first time run completed
        /// </summary>
        /// <param name="id">The Id addeded to the database</param>
        Task SetIsFirstTimeUserToFalseAsync(string id);

        /// <summary>
        /// Resets the password for the user
        /// </summary>
        /// <param name="userName">The user name to sign in with</param>
        /// <param name="password">The password to sign in with</param>
        /// <returns>True, if successful</returns>
        Task<bool> ResetPassword(string userName, SecureString password);

        /// <summary>
        /// Changes the users password
        /// </summary>
        /// <param name="userId">The user to sign in with</param>
        /// <param name="currentPassord">The current password</param>
        /// <param name="newPassword">The new password that needs to be saved</param>
        /// <returns>True, if successful</returns>
        Task<bool> ChangePassword(string userId, SecureString currentPassword, SecureString newPassword);

        /// <summary>
        /// Checks whether a user with the given user name exists
        /// </summary>
        /// <returns>True, if the user exists</returns>
        Task<bool> DoesUserExistAsync(string userName);

        /// <summary>
        /// questions and answers are matched by index, as in CreateUserAsync.
        /// </summary>
        IEnumerable<PasswordQuestion> CreateQuestions(string[] questions, string[] answers, ApplicationUser user);

        /// <summary>
        /// Checks a plain answer against the value stored with the question.
        /// </summary>
        bool CheckAnswer(PasswordQuestion question, string answer);

        /// <summary>
        /// Reads through the passed repository, the same one CreateUserAsync takes.
        /// </summary>
        Task<IEnumerable<PasswordQuestion>> GetQuestionsAsync(string userName, IRepository<PasswordQuestion> repo);

        int GetUserCount();

        string GetFirstFoundUserName();

        Task<string> GetTeacherNameAsync();
    }
}
