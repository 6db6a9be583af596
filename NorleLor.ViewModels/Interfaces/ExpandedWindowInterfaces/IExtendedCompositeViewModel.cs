using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    /// <summary>
    /// This interface does not itself extend IViewModel, unlike IAdminViewModel, so an
    /// IExtendedCompositeViewModel reference cannot be used where IViewModel is required.
    /// </summary>
    public interface IExtendedCompositeViewModel
    {
        /// <summary>
        /// Performs the "default" startup operations for all of the expanded windows.
        /// </summary>
        Task SetupAsync();

        /// <summary>
        /// Closes all expanded views.
        /// </summary>
        void CloseExtendedViews();

        /// <summary>
        /// Clears the undo event history.
        /// </summary>
        void ClearUndoEventHistory();

        void UpgradeToSchoolPropertyChanged();
    }
}
