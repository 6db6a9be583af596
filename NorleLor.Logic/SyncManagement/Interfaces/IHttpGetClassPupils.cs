/*
 * Declares fetching class-to-pupil associations as ClassStudent records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    public interface IHttpGetClassPupils
    {
        Task<IEnumerable<ClassStudent>> GetClassPupilAssociationsAsync();
    }
}
