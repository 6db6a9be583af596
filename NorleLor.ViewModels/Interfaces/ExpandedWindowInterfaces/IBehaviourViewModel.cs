/*
 * Contract for a behaviour view model, adding a CleanVM method to IViewModel.
 */
namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces

{
    public interface IBehaviourViewModel : IViewModel
    {
        void CleanVM();
    }
}
