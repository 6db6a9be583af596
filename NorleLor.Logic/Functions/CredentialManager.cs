using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Models.User;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;

namespace NorleLor.Logic.Functions
{
    /// <summary>
    /// Handles the local teacher accounts: login, registration, tokens and passwords.
    /// </summary>
    public class CredentialManager : ILoginUser, ICreateUser, IResetPassword
    {
        /// <summary>
        /// Each method gets a fresh repository from this factory and disposes it when done, so no
        /// connection is held between calls.
        /// </summary>
        private IUserRepositoryFactory _userRepositoryFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialManager"/> class.
        /// </summary>
        /// <param name="userRepositoryFactory">Creates the repository of the local accounts</param>
        public CredentialManager(IUserRepositoryFactory userRepositoryFactory)
        {
            _userRepositoryFactory = userRepositoryFactory;
        }

        /// <summary>
        /// The login itself, including how the free version changes it, is left to the repository.
        /// </summary>
        public async Task<string> LoginUserAsync(string userName, SecureString password, bool isFreeVersion = true)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                return await repo.LoginUserAsync(userName, password, isFreeVersion);
            }
        }

        public async Task<bool> DoesUserExist(string userName)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                return await repo.DoesUserExistAsync(userName);
            }
        }

        public async Task SetIsFirstTimeUserToFalseAsync(string userId)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                await repo.SetIsFirstTimeUserToFalseAsync(userId);
            }
        }

        public string GetFirstFoundUserName()
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                return repo.GetFirstFoundUserName();
            }
        }

        public bool DoUsersExist()
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                // True as soon as one local account exists.
                return repo.GetUserCount() > 0;
            }
        }

        public async Task<string> CreateUserAsync(string userName, SecureString password)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                return await repo.CreateUserAsync(userName, password);
            }
        }

        /// <summary>
        /// The question repository is built here directly rather than from the injected factory, so
        /// replacing the factory does not replace where the questions are stored.
        /// </summary>
        public async Task<string> CreateUserAsync(string userName, string emailAddress, string schoolName, SecureString password, string[] questions, string[] answers)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            using (IRepository<PasswordQuestion> questionRepo = new RepositoryFactory<PasswordQuestion>().GetRepository())
            {
                return await repo.CreateUserAsync(userName, emailAddress, schoolName, password, questions, answers, questionRepo);
            }
        }

        public async Task<bool> UpdateUserTokensAsync(string userName, UserDetails teacherDetails, string accessToken, string refreshToken, DateTime expiry)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                return await repo.UpdateUserTokensAsync(userName, teacherDetails, accessToken, refreshToken, expiry);
            }
        }

        public async Task<UserTokens> GetUserTokensAsync()
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                return await repo.GetUserTokensAsync();
            }
        }

        /// <summary>
        /// Gets the security questions of the user.
        /// </summary>
        /// <param name="userId">The user name of the user</param>
        /// <returns>The questions, with their hashed answers</returns>
        public async Task<IEnumerable<PasswordQuestion>> GetQuestionsAsync(string userId)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            using (IRepository<PasswordQuestion> questionRepo = new RepositoryFactory<PasswordQuestion>().GetRepository())
            {
                // The question repository is created here and disposed after the call, so the
                // returned questions must not need it afterwards.
                return await repo.GetQuestionsAsync(userId, questionRepo);
            }
        }

        /// <summary>
        /// Checks the answers against the questions.
        /// </summary>
        /// <param name="questions">The questions</param>
        /// <param name="answers">The answers, in the order of the questions</param>
        /// <returns>False when no answer is right; otherwise true, with the last question answered wrongly or null when all are right</returns>
        public Tuple<PasswordQuestion, bool> CheckAnswers(PasswordQuestion[] questions, string[] answers)
        {
            // Stays null when every answer is right.
            PasswordQuestion wrongQuestion = null;
            bool anyRight = false;

            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                // answers is read by the same index as questions, so it must hold at least as many
                // entries as questions.
                for (int i = 0; i < questions.Length; i++)
                {
                    // Example: with three questions answered right, wrong and right, the result is
                    // the second question with true. With all three wrong, it is the third
                    // question with false.
                    if (repo.CheckAnswer(questions[i], answers[i]))
                    {
                        anyRight = true;
                    }
                    else
                    {
                        // Each wrong answer overwrites the previous one, so only the last wrong
                        // question is reported.
                        wrongQuestion = questions[i];
                    }
                }
            }

            return new Tuple<PasswordQuestion, bool>(wrongQuestion, anyRight);
        }

        /// <summary>
        /// Resets the password of the user who answered the security questions.
        /// </summary>
        /// <param name="newPassword">The new password</param>
        /// <param name="loggedInUserId">The user name of the user</param>
        /// <returns>True on success</returns>
        public async Task<bool> ResetPasswordAsync(SecureString newPassword, string loggedInUserId)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                // No answers are checked here; callers must run CheckAnswers first and decide from
                // its result.
                return await repo.ResetPassword(loggedInUserId, newPassword);
            }
        }

        public async Task<bool> ChangePasswordAsync(string loggedInUserId, SecureString currentPassword, SecureString newPassword)
        {
            using (IUserRepository repo = _userRepositoryFactory.GetRepository())
            {
                // Checking the current password is left to the repository; this only passes both
                // values through.
                return await repo.ChangePassword(loggedInUserId, currentPassword, newPassword);
            }
        }
    }
}
