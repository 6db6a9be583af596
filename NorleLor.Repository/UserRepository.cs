/*
 * Keeps the local sign-in account in an Entity Framework store through an ASP.NET Core Identity
 * UserManager that the constructor wires up by hand, with its own database context, relaxed
 * password rules and a token provider for resets. Callers pass passwords as SecureString; each
 * method copies one into a StringBuilder only long enough to hand it to the UserManager, then
 * clears it. The store is treated as holding one account: the two-argument CreateUserAsync deletes
 * every existing user first, and the token, teacher-name and first-user-name methods read
 * whichever user comes first. Security answers are hashed through the injected IHasher and saved
 * through a repository the caller supplies.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

using NorleLor.Data.Context;
using NorleLor.Models.StandardModels;
using NorleLor.Repository.Interfaces;
using NorleLor.Repository.Functions;
using NorleLor.Repository.Functions.Interfaces;

namespace NorleLor.Repository
{
    /// <summary>
    /// Concrete class that implements the IUserRepository interface
    /// </summary>
    internal class UserRepository : IUserRepository
    {
        /// <summary>
        /// Runs every Identity operation below; Dispose sets it to null, and that null is also what
        /// stops a second Dispose from doing anything.
        /// </summary>
        private UserManager<ApplicationUser> _userManager;
        /// <summary>
        /// Must also implement ICheckHash, because CheckAnswer casts it to that interface.
        /// </summary>
        private IHasher _hasher;
        /// <summary>
        /// Created in the constructor and disposed together with the user manager.
        /// </summary>
        private ApplicationDbContext _context;


        /// <summary>
        /// Constructor that gets and sets the user manager from the ApplicationDbContext.
        /// </summary>
        public UserRepository(IHasher hasher)
        {
            _hasher = hasher;

            var passwordHasher = new PasswordHasher<ApplicationUser>();

            // The context is assigned to the field inside this expression so that Dispose releases
            // the same instance the store uses.
            var store = new UserStore<ApplicationUser>(_context = new ApplicationDbContext());

            // create the user manager ...
            var userValidators = new List<IUserValidator<ApplicationUser>>();

            userValidators.Add(new UserValidator<ApplicationUser>());

            var passwordValidators = new List<IPasswordValidator<ApplicationUser>>();

            var passwordValidator = new PasswordValidator<ApplicationUser>();

            passwordValidators.Add(passwordValidator);

            // Only a length of at least three characters is enforced; digits, case and symbols are
            // not required, so a password such as abc passes and ab fails.
            var passwordOptions = new PasswordOptions { RequireDigit = false, RequiredLength = 3, RequireLowercase = false, RequireNonAlphanumeric = false, RequireUppercase = false };

            var configOptionsList = new List<IConfigureOptions<IdentityOptions>>();

            var configOptions = new ConfigureOptions<IdentityOptions>(o => o.Password = passwordOptions);

            configOptionsList.Add(configOptions);

            // Builds IOptions by hand: the factory runs the one configure action, which installs
            // the password rules above, and no post-configure steps.
            IOptions<IdentityOptions> options = new OptionsManager<IdentityOptions>(new OptionsFactory<IdentityOptions>(configOptionsList, new IPostConfigureOptions<IdentityOptions>[] { }));

            // The three nulls fill the key normalizer, error describer and service provider slots
            // of the UserManager constructor.
            _userManager = new UserManager<ApplicationUser>(
                store,
                options,
                passwordHasher,
                userValidators,
                passwordValidators,
                null,
                null,
                null,
                new Logger<UserManager<ApplicationUser>>(new LoggerFactory()));

            // need to do this if using user manager to reset password ...
            var tokenProvider = new DataProtectorTokenProvider<ApplicationUser>(new BrariVanDataProtectorProvider(), Options.Create(new DataProtectionTokenProviderOptions()), new Logger<DataProtectorTokenProvider<ApplicationUser>>(new LoggerFactory()));
            
            // GeneratePasswordResetTokenAsync in ResetPassword looks up the provider registered
            // under this default name; the protector provider passes bytes through unchanged, so
            // the token is not encrypted.
            _userManager.RegisterTokenProvider(TokenOptions.DefaultProvider, tokenProvider);
        }


        public int GetUserCount()
        {
            // Runs a synchronous count over the Users query.
            return _userManager.Users.Count();
        }


        public async Task<bool> DoesUserExistAsync(string userName)
        {
            var user = await _userManager.FindByNameAsync(userName).ConfigureAwait(false);

            return user != null;
        }


        public async Task<string> CreateUserAsync(string userName, SecureString password)
        {
            // A blank user name or a null or empty password gives an empty string and leaves the
            // store untouched.
            if (string.IsNullOrWhiteSpace(userName))
            {
                return string.Empty;
            }

            if (password == null || password.Length == 0)
            {
                return string.Empty;
            }

            // The existing users are materialized before deletion so they can be handed back to
            // CreateAsync if the new account fails.
            var users = await _userManager.Users.ToArrayAsync().ConfigureAwait(false);

            if (users.Any())
            {
                // Every existing account is removed, so after success the store holds only the new
                // user.
                foreach (var extantUser in users)
                {
                    await _userManager.DeleteAsync(extantUser).ConfigureAwait(false);
                }
            }

            // The SecureString is copied into an unmanaged BSTR, read into a managed builder, and
            // the BSTR is zeroed and freed at once; the builder is cleared once CreateAsync has
            // used it.
            var pwPtr      = Marshal.SecureStringToBSTR(password);
            var passToHash = new System.Text.StringBuilder();

            passToHash.Append(Marshal.PtrToStringBSTR(pwPtr));

            Marshal.ZeroFreeBSTR(pwPtr);

            // now create the new user ...
            var user = new ApplicationUser()
            {
                UserName        = userName,
                Email           = userName,
                LockoutEnabled  = false,
                EmailConfirmed  = true,
                IsFirstTimeRun  = true,
                AccessToken     = string.Empty,
                RefreshToken    = string.Empty,
                AccessTokenExpiry = DateTime.MinValue,
                TeacherId = string.Empty,
                TeacherName = string.Empty,
            };

            // CreateAsync hashes the password and runs the validators set up in the constructor,
            // so a two-character password fails here.
            var result = await _userManager.CreateAsync(user, passToHash.ToString()).ConfigureAwait(false);

            passToHash.Clear();

            // the new user could not be made: put back the users there were
            if (!result.Succeeded)
            {
                // Each removed user is passed back to CreateAsync without a password argument.
                foreach (var extantUser in users)
                {
                    await _userManager.CreateAsync(extantUser).ConfigureAwait(false);
                }
            }

            // The caller gets the new id, or an empty string when creation failed, whether or not
            // the old users were put back.
            return result.Succeeded ? user.Id : string.Empty;
        }


        public async Task<string> CreateUserAsync(
            string userName,
            string emailAddress,
            string schoolName,
            SecureString password,
            string[] questions,
            string[] answers,
            IRepository<PasswordQuestion> repo)
        {
            // Unlike the other overload, this one keeps existing users and checks the email
            // address rather than the user name.
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return string.Empty;
            }

            if (password.Length == 0)
            {
                return string.Empty;
            }

            // Exactly one question and one answer are accepted, matching CreateQuestions, which
            // reads only index zero.
            if (questions.Length != 1 || answers.Length != 1)
            {
                return string.Empty;
            }

            foreach (var question in questions)
            {
                if (string.IsNullOrWhiteSpace(question))
                {
                    return string.Empty;
                }
            }

            foreach (var answer in answers)
            {
                if (string.IsNullOrWhiteSpace(answer))
                {
                    return string.Empty;
                }
            }

            var pwPtr      = Marshal.SecureStringToBSTR(password);
            var passToHash = new System.Text.StringBuilder();

            passToHash.Append(Marshal.PtrToStringBSTR(pwPtr));

            Marshal.ZeroFreeBSTR(pwPtr);

            // now create the new user ...
            var user = new ApplicationUser()
            {
                UserName        = userName,
                Email           = emailAddress,
                LockoutEnabled  = false,
                EmailConfirmed  = true,
                IsFirstTimeRun  = true,
                AccessToken     = "",
                AccessTokenExpiry = DateTime.MaxValue,
                RefreshToken    = ""
            };

            // This account starts with an expiry of DateTime.MaxValue and leaves TeacherId and
            // TeacherName unset, unlike the other overload.
            var result = await _userManager.CreateAsync(user, passToHash.ToString()).ConfigureAwait(false);

            passToHash.Clear();

            // write the email address and schools name out to a file ...
            if (result.Succeeded)
            {
                // Overwrites a file in the user's personal folder with emailAddress, a semicolon,
                // then schoolName.
                File.WriteAllText(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        ProjectConstants.Constants.FREE_REG_FILE_NAME),
                    emailAddress + ";" + schoolName);
            }

            // store the question answers in the database ...
            if (result.Succeeded)
            {
                // Runs only after CreateAsync succeeded, so the questions are tied to the stored
                // account's id; the answers are hashed before they are saved.
                var q = CreateQuestions(questions, answers, user);

                repo.AddAll(q);

                // The repository's pending additions are written only by this commit.
                await repo.CommitChangesAsync().ConfigureAwait(false);
            }

            return result.Succeeded ? user.Id : string.Empty;
        }


        public async Task<string> LoginUserAsync(
            string   userName,
            SecureString password,
            bool     isFreeVersion = true)
        {
            var user = await _userManager.FindByNameAsync(userName).ConfigureAwait(false);

            if (user == null)
            {
                return string.Empty;
            }

            var pwPtr      = Marshal.SecureStringToBSTR(password);
            var passToHash = new System.Text.StringBuilder();

            passToHash.Append(Marshal.PtrToStringBSTR(pwPtr));

            Marshal.ZeroFreeBSTR(pwPtr);

            // CheckPasswordAsync compares against the stored hash; a wrong password, like an
            // unknown user name, yields an empty string.
            var validPassword = await _userManager.CheckPasswordAsync(user, passToHash.ToString()).ConfigureAwait(false);

            passToHash.Clear();

            if (!validPassword)
            {
                return string.Empty;
            }
            // The free version identifies the user by the local Identity id; otherwise the server
            // TeacherId stored by the five-argument UpdateUserTokensAsync is returned, which is
            // empty on an account from the two-argument CreateUserAsync until that update runs.
            return isFreeVersion ? user.Id : user.TeacherId;
        }


        /// <summary>
        /// Returns false when the user name is unknown as well as when the account has no password
        /// hash.
        /// </summary>
        public async Task<bool> HasUserPasswordAsync(string userName)
        {
            bool result = false;

            var user = await _userManager.FindByNameAsync(userName).ConfigureAwait(false);
                
            if (user != null)
            {
                result = await _userManager.HasPasswordAsync(user).ConfigureAwait(false);
            }
                
            return result;
        }


        public IEnumerable<PasswordQuestion> CreateQuestions(string[] questions, string[] answers, ApplicationUser user)
        {
            // The hasher is expected to return one hashed answer per input, in the same order;
            // only the first pair becomes a PasswordQuestion.
            var hashedAnswers = _hasher.HashAnswers(answers); 

            return new List<PasswordQuestion>()
            {
                new PasswordQuestion()
                {
                    UserId = user.Id,
                    Question = questions[0],
                    Answer = hashedAnswers[0],
                }
            };
        }

        
        public bool CheckAnswer(PasswordQuestion question, string answer)
        {
            // The cast throws InvalidCastException if the injected hasher does not implement
            // ICheckHash; the plain answer is compared to the stored hash.
            return ((ICheckHash)_hasher).Check(answer, question.Answer);
        }


        public async Task<IEnumerable<PasswordQuestion>> GetQuestionsAsync(string userName, IRepository<PasswordQuestion> repo)
        {
            var user = await _userManager.FindByNameAsync(userName).ConfigureAwait(false);
            if (user == null)
            {
                // An unknown user name gives an empty sequence rather than null, so callers can
                // enumerate the result directly.
                return new PasswordQuestion[0];
            }

            return await repo.FindAllAsync(pw => pw.UserId == user.Id).ConfigureAwait(false);
        }


        public async Task<bool> ResetPassword(string userName, SecureString password)
        {
            var user      = await _userManager.FindByNameAsync(userName).ConfigureAwait(false);
            if (user == null)
            {
                return false;
            }

            // The token comes from the pass-through provider registered in the constructor and is
            // used straight away, so no emailed link is needed; the new password still goes
            // through the password validators.
            var token     = await _userManager.GeneratePasswordResetTokenAsync(user).ConfigureAwait(false);
            var pwPtr     = Marshal.SecureStringToBSTR(password);
            var passToHash = new System.Text.StringBuilder();

            passToHash.Append(Marshal.PtrToStringBSTR(pwPtr));

            Marshal.ZeroFreeBSTR(pwPtr);

            var resetResult = await _userManager.ResetPasswordAsync(user, token, passToHash.ToString()).ConfigureAwait(false);

            passToHash.Clear();

            return resetResult.Succeeded;
        }


        public async Task<bool> GetIsFirstTimeUserAsync(string id)
        {
            // Precondition: the id must belong to an existing user, since the result is read
            // without a null check.
            var user = await _userManager.FindByIdAsync(id).ConfigureAwait(false);

            return user.IsFirstTimeRun;
        }


        public async Task SetIsFirstTimeUserToFalseAsync(string id)
        {
            var user = await _userManager.FindByIdAsync(id).ConfigureAwait(false);

            user.IsFirstTimeRun = false;

            await _userManager.UpdateAsync(user).ConfigureAwait(false);
        }


        public async Task<bool> ChangePassword(string userId, SecureString currentPassword, SecureString newPassword)
        {
            var user = await _userManager.FindByIdAsync(userId).ConfigureAwait(false);
            
            if(user == null)
            {
                return false;
            }

            var currentPtr      = Marshal.SecureStringToBSTR(currentPassword);
            var currentPassToHash = new System.Text.StringBuilder();

            currentPassToHash.Append(Marshal.PtrToStringBSTR(currentPtr));

            Marshal.ZeroFreeBSTR(currentPtr);

            var newPtr      = Marshal.SecureStringToBSTR(newPassword);
            var newPassToHash = new System.Text.StringBuilder();

            newPassToHash.Append(Marshal.PtrToStringBSTR(newPtr));

            Marshal.ZeroFreeBSTR(newPtr);

            // Any exception from ChangePasswordAsync becomes false, and the finally block clears
            // both builders on every path, including the early return inside try.
            try
            {
                var result = await _userManager.ChangePasswordAsync(user, currentPassToHash.ToString(), newPassToHash.ToString()).ConfigureAwait(false);

                return result.Succeeded;
            }
            catch
            {
                return false;
            }
            finally
            {
                currentPassToHash.Clear();
                newPassToHash.Clear();
            }
        }


        public async Task<bool> UpdateUserTokensAsync(string userName, Models.User.UserDetails teacherDetails, string accessToken, string refreshToken, DateTime expiry)
        {
            // Rejects an empty token, missing teacher details or an expiry left at
            // DateTime.MinValue before touching the store.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken) || teacherDetails == null || expiry == DateTime.MinValue)
            {
                return false;
            }

            var user = await _userManager.FindByNameAsync(userName).ConfigureAwait(false);

            if (user == null)
            {
                return false;
            }

            user.AccessToken = accessToken;
            user.RefreshToken = refreshToken;
            user.AccessTokenExpiry = expiry;
            // Copies the server's identity into the account; LoginUserAsync with isFreeVersion
            // false returns this TeacherId.
            user.TeacherId = teacherDetails.UserId;
            user.TeacherName = teacherDetails.UserName;
            
            var result = await _userManager.UpdateAsync(user).ConfigureAwait(false);

            return result.Succeeded;
        }


        public async Task<bool> UpdateUserTokensAsync(string accessToken, string refreshToken, DateTime expiry)
        {
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken) || expiry == DateTime.MinValue)
            {
                return false;
            }

            // Takes no user name and updates whichever user the store returns first, relying on a
            // single account; TeacherId and TeacherName are kept as they were.
            var user = await _userManager.Users.FirstOrDefaultAsync().ConfigureAwait(false);

            if (user == null)
            {
                return false;
            }

            user.AccessToken = accessToken;
            user.RefreshToken = refreshToken;
            user.AccessTokenExpiry = expiry;

            var result = await _userManager.UpdateAsync(user).ConfigureAwait(false);

            return result.Succeeded;
        }


        public async Task<Models.User.UserTokens> GetUserTokensAsync()
        {
            // Returns null when the store is empty; otherwise the first user's stored tokens, with
            // AccessTokenExpiry mapped to TokenExpiry.
            var user = await _userManager.Users.FirstOrDefaultAsync().ConfigureAwait(false);
            if (user == null)
            {
                return null;
            }

            return new Models.User.UserTokens() { AccessToken = user.AccessToken, RefreshToken = user.RefreshToken, TokenExpiry = user.AccessTokenExpiry };
        }


        public void Dispose()
        {
            // Repeated Dispose calls do nothing after the first, because the user manager is
            // nulled here.
            if (_userManager != null)
            {
                _userManager.Dispose();
                _context.Dispose();
                _userManager = null;
                _hasher = null;
            }
        }

        public string GetFirstFoundUserName()
        {
            // Synchronous query; an empty store gives an empty string.
            var first = _userManager.Users.FirstOrDefault();
            if(first == null)
            {
                return string.Empty;
            }
            return first.UserName;
        }

        public async Task<string> GetTeacherNameAsync()
        {
            var user = await _userManager.Users.FirstOrDefaultAsync().ConfigureAwait(false);
            // Gives an empty string when the store is empty; TeacherName is set only by the
            // five-argument UpdateUserTokensAsync.
            return user != null ? user.TeacherName : string.Empty;            
        }
    }
}
