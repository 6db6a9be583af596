/*
 * Signs the teacher in to the remote service and wraps the remote calls, so each authenticated
 * request first passes through CheckTokenValidity. The access token, refresh token and expiry live
 * in static fields shared by every instance. They are filled either by AuthenticateAsync after a
 * login or by SetupAccessTokensAsync from the stored user. Before either runs, the expiry is
 * DateTime.MinValue, so the first authenticated call attempts a refresh using an empty refresh
 * token. A successful refresh is written to the user store and then to the static fields.
 */
using System;
using System.Threading.Tasks;
using System.Security;
using System.IO;

using NorleLor.Repository;
using NorleLor.Repository.Interfaces;
using NorleLor.Models.User;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;

namespace NorleLor.Logic.RemoteSignin
{
    public class AuthenticationManager : IAuthenticate, IHttpVerbs
    {
        private ICreateUser _createUser;
        private IUserRepositoryFactory _userRepositoryFactory;
        /// <summary>
        /// Static, so a token obtained through one instance is used by every other instance in the
        /// process.
        /// </summary>
        private static string _token = string.Empty;
        private static string _refreshToken = string.Empty;
        private static DateTime _expiry = DateTime.MinValue;
        private const string SCOPES = "brarivanapi offline_access openid profile";
        /// <summary>
        /// Name of the file that SetApplicationAsPro writes in the user's Personal folder.
        /// </summary>
        private const string SETTINGS_FILE_NAME = "norlelor.set";
        private bool _noConnection;
        public bool NoConnection
        {
            get { return _noConnection; }
        }

        private bool _isError;
        public bool IsError
        {
            get { return _isError; }
        }

        public AuthenticationManager(ICreateUser createUser, IUserRepositoryFactory userRepository)
        {
            _userRepositoryFactory = userRepository;
            _createUser = createUser;
        }

        // Authentication
        public async Task<bool>AuthenticateAsync(string userName, SecureString password)
        {
            // A null result from the login means nothing is stored and false is returned. On
            // success, the new tokens go into the static fields before the teacher lookup, which
            // uses the new access token.
            using(IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                UserTokens result = await httpRepo.AuthenticateAsync(userName, password);

                if (result == null)
                    return false;
                _token = result.AccessToken;
                _refreshToken = result.RefreshToken;
                _expiry = result.TokenExpiry;

                var teacherDetails = await httpRepo.GetTeacherId(_token);

                // Creates the local user for this name, then saves the teacher details and the
                // login tokens against it.
                await _createUser.CreateUserAsync(userName, password);
                await _createUser.UpdateUserTokensAsync(userName, teacherDetails, result.AccessToken, result.RefreshToken, result.TokenExpiry);

                return true;
            }
        }

        public string GetToken()
        {
            return _token;
        }

        public void SetApplicationAsPro()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), SETTINGS_FILE_NAME);

            if(!File.Exists(path))
            {
                // File.OpenWrite does not truncate, so the single byte below replaces only the
                // first byte of an existing file and leaves any later bytes in place.
                File.Create(path).Close();
            }

            using (FileStream output = File.OpenWrite(path))
            {
                byte[] data = new byte[] { 0xFF };
                output.Write(data, 0, 1);
            }
        }

        public bool GetApplicationStatus()
        {
            return true;
        }

        /// <summary>
        /// Replaces the static tokens with those held by the user repository, so authenticated
        /// calls can run without AuthenticateAsync.
        /// </summary>
        public async Task SetupAccessTokensAsync()
        {
            using (IUserRepository user = _userRepositoryFactory.GetRepository())
            {
                UserTokens tokens = await user.GetUserTokensAsync();
                _token = tokens.AccessToken;
                _refreshToken = tokens.RefreshToken;
                _expiry = tokens.TokenExpiry;
            }
        }

        // Web Service Calls
        public async Task<T> HttpGet<T>(string url)
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                // When the token cannot be refreshed, no request is sent and default(T) is
                // returned. NoConnection and IsError show which case occurred.
                if (!await CheckTokenValidity(httpRepo))
                {
                    return default(T);
                }

                return await httpRepo.HttpGet<T>(_token, url);
            }
        }

        public async Task<bool> HttpPut(object data, string url)
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                if (!await CheckTokenValidity(httpRepo))
                {
                    return false;
                }

                throw new NotImplementedException("Http Put : AuthenticationManager");
            }
        }

        public async Task<bool> HttpPost(object data, string url)
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                if (!await CheckTokenValidity(httpRepo))
                {
                    return false;
                }

                return await httpRepo.HttpPost(_token, data, url);
            }
        }

        public async Task<T> HttpPost<T>(object data, string url)
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                if (!await CheckTokenValidity(httpRepo))
                {
                    return default(T);
                }

                return await httpRepo.HttpPost<T>(_token, data, url);
            }
        }

        /// <summary>
        /// Skips CheckTokenValidity entirely, so it works before any sign-in.
        /// </summary>
        public async Task<bool> HttpPostNoAuthentication(object data, string url)
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                return await httpRepo.HttpPostNoAuthentication(data, url);
            }
        }

        public async Task<bool> HttpDelete(string url)
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                if (!await CheckTokenValidity(httpRepo))
                {
                    return false;
                }

                return await httpRepo.HttpDelete(_token, url);
            }
        }

        public async Task<bool> HasConnectionAsync()
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                // Uses the current token as it stands, without refreshing it. A null reply counts
                // as no connection.
                var response = await httpRepo.HttpGet<ApiStatus>(_token, "/status");

                if (response == null)
                    return false;
                else
                    return response.Status;
            }
        }

        public async Task<bool> HasLoginServiceConnctionAsync()
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                return await httpRepo.HttpGetLoginServiceStatusAsync();
            }
        }

        /// <summary>
        /// Refreshes only when the stored expiry is at or before the current UTC time. For example,
        /// with an expiry of 10:00 UTC, a call at 10:00 refreshes and a call at 09:59 uses the
        /// existing token. While the token is still in date, this returns true without any network
        /// call.
        /// </summary>
        private async Task<bool> CheckTokenValidity(IHttpRepository httpRepo)
        {
            // Check that token is still valid
            if (_expiry <= DateTime.UtcNow)
            {
                // Renew Tokens
                UserTokens tokens = await httpRepo.RefreshTokenAsync(_refreshToken);
                // Both flags are overwritten on every refresh and left unchanged when no refresh
                // happens, so they describe only the latest refresh.
                _noConnection = tokens.NoConnection;
                _isError = tokens.IsError;

                if (tokens.NoConnection)
                    return false;

                if (tokens.IsError)
                    return false;

                // The new tokens are saved to the user store before the static fields change, so
                // the stored user and the in-memory state end up holding the same refreshed
                // tokens.
                using (IUserRepository user = _userRepositoryFactory.GetRepository())
                {
                    await user.UpdateUserTokensAsync(tokens.AccessToken, tokens.RefreshToken, tokens.TokenExpiry);
                }

                _token = tokens.AccessToken;
                _refreshToken = tokens.RefreshToken;
                _expiry = tokens.TokenExpiry;
            }
            return true;
        }

        public async Task<byte[]> HttpGetFile(string url)
        {
            using (IHttpRepository httpRepo = new HttpRepositoryFactory().GetRepository())
            {
                if (!await CheckTokenValidity(httpRepo))
                {
                    return null;
                }

                // Returns the raw bytes of the response. The null above is what callers get when
                // the token cannot be refreshed.
                return await httpRepo.HttpGet(_token, url);
            }
        }
    }
}
