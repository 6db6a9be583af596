/*
 * Contract for a star-of-day view model with asynchronous setup and close operations.
 */
using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    public interface IStarOfDayViewModel : IViewModel
    {
        Task SetupAsync();

        Task CloseAsync();
    }
}
