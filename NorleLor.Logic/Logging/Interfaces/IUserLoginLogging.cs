/*
 * Declares logging a user's login, separately for premium and free use.
 */
using System.Threading.Tasks;

namespace NorleLor.Logic.Logging.Interfaces
{
    public interface IUserLoginLogging
    {
        Task<bool> LogUserLoginPremium(string userName);

        Task<bool> LogUserLoginFree(string userName);
    }
}
