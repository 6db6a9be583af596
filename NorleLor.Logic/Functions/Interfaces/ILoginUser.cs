/*
 * Declares user sign-in with a secure password, defaulting to the free version, plus user checks
 * and first-time-flag updates.
 */
using System.Security;
using System.Threading.Tasks;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface ILoginUser
    {
        Task<string> LoginUserAsync(string userName, SecureString password, bool isFreeVersion = true);

        Task<bool> DoesUserExist(string userName);

        Task SetIsFirstTimeUserToFalseAsync(string userId);

        string GetFirstFoundUserName();
    }
}
