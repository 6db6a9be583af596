using System.Threading.Tasks;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    /// <summary>
    /// Upload contract for behaviour-related data. Each method reports its outcome as a bool, so
    /// callers should check every result.
    /// </summary>
    public interface IHttpUploadAppliedBehaviours
    {
        /// <summary>
        /// Uploads the latest applied behaviours to the web portal
        /// </summary>
        /// <returns></returns>
        Task<bool> UploadRecentAppliedBehavioursAsync();

        /// <summary>
        /// Uploads the latest applied detentions to the web platform
        /// </summary>
        /// <returns></returns>
        Task<bool> UploadRecentAppliedDetentionsAsync();

        /// <summary>
        /// Uploads applied behaviours (and other recent data) to the web platform
        /// </summary>
        /// <returns></returns>
        Task<bool> UploadDataAsync();
    }
}
