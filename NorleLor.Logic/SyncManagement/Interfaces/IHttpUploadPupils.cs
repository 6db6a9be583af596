using NorleLor.Models.StandardModels;
using System.Threading.Tasks;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    /// <summary>
    /// Defines an interface for uploading pupils
    /// </summary>
    public interface IHttpUploadPupils
    {
        /// <summary>
        /// Upload pupils
        /// </summary>
        /// <returns>Returns true if the operation was successful</returns>
        Task<bool> UploadPupilsAsync();
    }
}
