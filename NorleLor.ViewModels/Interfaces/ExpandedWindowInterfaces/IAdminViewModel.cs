/*
 * Contract for an admin view model with asynchronous setup and close operations.
 */
using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    public interface IAdminViewModel : IViewModel
    {
        Task SetupAsync();

        Task CloseAsync();
    }
}
