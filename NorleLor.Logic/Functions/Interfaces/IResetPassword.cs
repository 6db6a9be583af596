/*
 * Declares password recovery and change: fetching a user's security questions, checking answers to
 * get a question paired with a bool outcome, and resetting or changing the password with
 * SecureString values.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IResetPassword
    {
        Task<IEnumerable<PasswordQuestion>> GetQuestionsAsync(string userId);

        Tuple<PasswordQuestion, bool> CheckAnswers(PasswordQuestion[] questions, string[] answers);

        Task<bool> ResetPasswordAsync(SecureString newPassword, string loggedInUserId);

        Task<bool> ChangePasswordAsync(string loggedInUserId, SecureString currentPassword, SecureString newPassword);
    }
}
