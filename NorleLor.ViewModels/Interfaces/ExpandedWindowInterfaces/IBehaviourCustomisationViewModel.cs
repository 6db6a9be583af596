/*
 * Contract for a behaviour customisation view model that sets up, saves asynchronously, cancels,
 * and reports a boolean data state.
 */
using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    public interface IBehaviourCustomisationViewModel
    {
        bool GetDataState();

        void Cancel();

        Task SaveAsync();

        Task SetupAsync();
    }
}
