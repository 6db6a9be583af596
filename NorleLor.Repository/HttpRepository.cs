/*
 * Forwards each IHttpRepository call to the static HttpAuthenticate and HttpManager helpers and
 * keeps no state of its own. Sign-in and token refresh go through HttpAuthenticate and return
 * UserTokens, while the data methods pass the caller's access token and URL on to HttpManager.
 * Among the HttpManager calls, only HttpPostNoAuthentication and the login-service status check
 * take no token.
 */
using System;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using NorleLor.Data.Authentication;
using NorleLor.Data.Http;
using NorleLor.Models.User;
using NorleLor.Repository.Interfaces;

namespace NorleLor.Repository
{
    internal class HttpRepository : IHttpRepository
    {
        /// <summary>
        /// Turns the SecureString into a BSTR, reads it back as a managed string and trims
        /// surrounding whitespace before sending it with the user name to HttpAuthenticate, so a
        /// password entered as " pw " is sent as "pw"; the builder is cleared once the call
        /// returns.
        /// </summary>
        public async Task<UserTokens> AuthenticateAsync(string userName, SecureString password)
        {
            var unmanagedString = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(password);
            var sb = new StringBuilder();
            sb.Append(System.Runtime.InteropServices.Marshal.PtrToStringBSTR(unmanagedString));
            var token = await HttpAuthenticate.AuthenticateAsync(userName, sb.ToString().Trim());
            sb.Clear();
            return token;
        }

        /// <summary>
        /// Kept for the interface; it always completes with false and makes no request.
        /// </summary>
        [Obsolete]
        public Task<bool> AutomatedSignin()
        { 
            return Task.FromResult(false);
        }

        public void Dispose()
        {
            
        }

        public async Task<UserDetails> GetTeacherId(string token)
        {
            return await HttpGet<UserDetails>(token, "/user/getteacherid/6-0-14");
        }

        public async Task<bool> HttpDelete(string accessToken, string url)
        {
            return await HttpManager.DeleteAsync(accessToken, url);
        }

        public async Task<T> HttpGet<T>(string accessToken, string url)
        {
            var data = await HttpManager.GetAsync<T>(accessToken, url);
            return data;

        }

        /// <summary>
        /// Byte-array overload of HttpGet: returns the response body as raw bytes through
        /// HttpManager's octet-stream call instead of deserialising it into a type.
        /// </summary>
        public async Task<byte[]> HttpGet(string accessToken, string url)
        {
            return await HttpManager.GetOctetStreamAsync(accessToken, url);
        }

        public async Task<bool> HttpGetLoginServiceStatusAsync()
        {
            return await HttpManager.GetIsLoginServiceAvailableAsync();
        }

        public async Task<bool> HttpPost(string accessToken, object data, string url)
        {
            return await HttpManager.PostAsync(accessToken, data, url);
        }

        public async Task<T> HttpPost<T>(string accessToken, object data, string url)
        {
            return await HttpManager.PostAsync<T>(accessToken, data, url);
        }

        public async Task<bool> HttpPostNoAuthentication(object data, string url)
        {
            return await HttpManager.PostAsync(data, url);
        }


        public async Task<bool> HttpPut(string accessToken, object data, string url)
        {
            return await HttpManager.PostAsync(accessToken, data, url);
        }

        public async Task<UserTokens> RefreshTokenAsync(string refreshToken)
        {
            var jSonResult = await HttpAuthenticate.RefreshToken(refreshToken);
            return jSonResult;
        }
    }
}
