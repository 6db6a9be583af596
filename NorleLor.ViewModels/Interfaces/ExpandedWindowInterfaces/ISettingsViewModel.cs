using System.Threading.Tasks;

namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    /// <summary>
    /// Should be applied to any settings page
    /// </summary>
    public interface ISettingsViewModel : IViewModel
    {
        Task SetupAsync();

        void SetClass();

        bool GetDataState();
    }
}
