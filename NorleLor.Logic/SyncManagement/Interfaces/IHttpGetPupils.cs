using System.Collections.Generic;
using NorleLor.Models.StandardModels;
using System.Threading.Tasks;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    /// <summary>
    /// Defines an interface for getting the entire pupil list from server
    /// </summary>
    public interface IHttpGetPupils
    {
        /// <summary>
        /// Gets the entire pupil list from server
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<Student>> GetPupilsAsync();
    }
}
