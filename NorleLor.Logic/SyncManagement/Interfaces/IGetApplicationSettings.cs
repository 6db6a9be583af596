using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    /// <summary>
    /// Read side of the school settings that IStoreApplicationSettings writes one value at a time.
    /// </summary>
    public interface IGetApplicationSettings
    {
        /// <summary>
        /// Gets the stored school settings (step-down mode, consolidated pupil events, always on top); the defaults when none are stored
        /// </summary>
        /// <returns></returns>
        Task<SchoolSetting> GetSchoolSettingAsync();
    }
}
