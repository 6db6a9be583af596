/*
 * Declares the asynchronous calls to a remote service: password sign-in, automated sign-in, token
 * refresh and teacher lookup, then GET, PUT, POST and DELETE requests that take an access token,
 * an unauthenticated POST, and a login-service status check. The non-generic GET yields a byte
 * array.
 */
using System;
using System.Security;
using System.Threading.Tasks;

using NorleLor.Models.User;

namespace NorleLor.Repository.Interfaces
{
    public interface IHttpRepository : IDisposable
    {
        Task<UserTokens> AuthenticateAsync(string userName, SecureString password);
        Task<bool> AutomatedSignin();
        Task<UserDetails> GetTeacherId(string token);
        Task<UserTokens> RefreshTokenAsync(string refreshToken);

        Task<T> HttpGet<T>(string accessToken, string url);
        Task<byte[]> HttpGet(string accessToken, string url);
        Task<bool> HttpPut(string accessToken, object data, string url);
        Task<bool> HttpPost(string accessToken, object data, string url);
        Task<T> HttpPost<T>(string accessToken, object data, string url);
        Task<bool> HttpPostNoAuthentication(object data, string url);
        Task<bool> HttpDelete(string accessToken, string url);
        Task<bool> HttpGetLoginServiceStatusAsync();
    }
}
