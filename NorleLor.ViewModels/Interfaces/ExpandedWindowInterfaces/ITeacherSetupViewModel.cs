using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    /// <summary>
    /// Should be applied to any teacher setup page
    /// </summary>
    public interface ITeacherSetupViewModel
    {
        Task SetupAsync();

        /// <summary>
        /// The contract requires both a synchronous and an asynchronous setup, so implementers must
        /// supply each.
        /// </summary>
        void Setup();
    }
}
