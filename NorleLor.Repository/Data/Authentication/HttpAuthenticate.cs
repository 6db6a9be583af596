/*
 * Both public methods build a form and pass it to RequestTokensAsync, which posts it to the token
 * endpoint and turns the answer into UserTokens. A failure there never throws: an exception while
 * posting or reading sets NoConnection, and a rejected status, a body that does not parse or a
 * missing access token sets IsError. AuthenticateAsync turns either flag into null, while
 * RefreshToken hands the flags to its caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NorleLor.Data.Http;
using NorleLor.Models.User;
using ProjectConstants;

namespace NorleLor.Data.Authentication
{
    /// <summary>
    /// OAuth2 client of the sign-in server: the password grant at login, the refresh grant when the token expires
    /// </summary>
    public static class HttpAuthenticate
    {
        /// <summary>
        /// When this environment variable holds a non-empty value, it replaces the built-in token
        /// endpoint.
        /// </summary>
        private const string TOKEN_ENDPOINT_SETTING = "NORLELOR_TOKEN_ENDPOINT";
        private const string CLIENT_ID = "norlelor.desktop";
        private const string SCOPES = "brarivanapi offline_access openid profile";
        /// <summary>
        /// One client serves every token request in the process.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// Signs the user in, returns null when the sign-in fails
        /// </summary>
        public static async Task<UserTokens> AuthenticateAsync(string userName, string password)
        {
            var tokens = await RequestTokensAsync(new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "client_id", CLIENT_ID },
                { "scope", SCOPES },
                { "username", userName },
                { "password", password },
            }, null);

            // Null stands for both failure kinds, so the caller cannot tell wrong credentials from
            // no network.
            return tokens.NoConnection || tokens.IsError ? null : tokens;
        }

        /// <summary>
        /// Refreshes the tokens, a failure is reported in NoConnection or IsError
        /// </summary>
        public static async Task<UserTokens> RefreshToken(string refreshToken)
        {
            // The current refresh token goes in as the fallback, so it is kept when the server
            // answers without a new one.
            return await RequestTokensAsync(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "client_id", CLIENT_ID },
                { "refresh_token", refreshToken ?? string.Empty },
            }, refreshToken);
        }

        internal static string GetTokenEndpoint()
        {
            var endpoint = Environment.GetEnvironmentVariable(TOKEN_ENDPOINT_SETTING);
            // An unset or empty variable falls back to Constants.TOKEN_ENDPOINT.
            return string.IsNullOrEmpty(endpoint) ? Constants.TOKEN_ENDPOINT : endpoint;
        }

        private static async Task<UserTokens> RequestTokensAsync(Dictionary<string, string> form, string currentRefreshToken)
        {
            string body;
            try
            {
                // The body is read inside this try, so a failure while reading it also counts as
                // no connection.
                using (var response = await _client.PostAsync(HttpManager.Join(GetTokenEndpoint(), "connect/token"), new FormUrlEncodedContent(form)))
                {
                    // Any non-success status is an error and its body is not read.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new UserTokens { IsError = true };
                    }

                    body = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
                return new UserTokens { NoConnection = true };
            }

            try
            {
                // A body that is not JSON, or an expires_in that is not a number, throws and
                // becomes IsError below.
                var json = JObject.Parse(body);
                var accessToken = (string)json["access_token"];

                if (string.IsNullOrEmpty(accessToken))
                {
                    return new UserTokens { IsError = true };
                }

                // The expiry is counted from now in UTC: expires_in 3600 gives one hour ahead, and
                // a missing expires_in gives now, which is already expired. On the password grant,
                // no refresh_token in the answer leaves it null.
                return new UserTokens
                {
                    AccessToken = accessToken,
                    RefreshToken = (string)json["refresh_token"] ?? currentRefreshToken,
                    TokenExpiry = DateTime.UtcNow.AddSeconds((int?)json["expires_in"] ?? 0),
                };
            }
            catch (Exception)
            {
                return new UserTokens { IsError = true };
            }
        }
    }
}
