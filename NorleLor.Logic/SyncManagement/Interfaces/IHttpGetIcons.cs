using System.Threading.Tasks;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    /// <summary>
    /// Contract for fetching behaviour icons. The task returns no result.
    /// </summary>
    public interface IHttpGetIcons
    {
        /// <summary>
        /// Downloads all new or missing behaviour icons that are inside of the database
        /// </summary>
        /// <returns></returns>
        Task DownloadIconsAsync();
    }
}
