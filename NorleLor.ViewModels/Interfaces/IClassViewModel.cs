using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces
{
    /// <summary>
    /// Should be applied to the view model that lists the classes.
    /// </summary>
    public interface IClassViewModel
    {
        /// <summary>
        /// Asynchronous set-up, so loading the class list need not block the caller.
        /// </summary>
        Task SetupAsync();
    }
}
