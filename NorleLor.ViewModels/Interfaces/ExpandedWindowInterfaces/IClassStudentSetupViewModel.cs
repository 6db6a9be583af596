using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    /// <summary>
    /// Should be applied to any studentAndclass setup page
    /// </summary>
    public interface IClassStudentSetupViewModel
    {
        bool GetDataState();

        void Cancel();

        Task SaveAsync();

        Task SetupAsync();

        Task GenerateDemoClassAsync();

        void SelectClass();
    }
}
