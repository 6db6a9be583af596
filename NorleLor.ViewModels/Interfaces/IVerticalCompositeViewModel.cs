using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces
{
    /// <summary>
    /// Should be applied to the view model of the main vertical pane.
    /// </summary>
    public interface IVerticalCompositeViewModel
    {
        /// <summary>
        /// Asynchronous set-up of the pane, so callers can await loading before use.
        /// </summary>
        Task SetupAsync();
    }
}
