/*
 * Declares remote sign-in with a secure password, access-token setup, switching the application to
 * pro, and reading its status and token.
 */
using System.Security;
using System.Threading.Tasks;

namespace NorleLor.Logic.RemoteSignin.Interfaces
{
    public interface IAuthenticate
    {
        Task<bool> AuthenticateAsync(string username, SecureString password);

        Task SetupAccessTokensAsync();

        void SetApplicationAsPro();

        bool GetApplicationStatus();

        string GetToken();
    }
}
