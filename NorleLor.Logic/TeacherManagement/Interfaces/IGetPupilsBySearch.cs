/*
 * Declares one asynchronous lookup that takes a search string and returns a sequence of WebPupil
 * web models.
 */
using System.Collections.Generic;
using NorleLor.Models.StandardModels;
using NorleLor.Models.WebModels;
using System.Threading.Tasks;

namespace NorleLor.Logic.TeacherManagement.Interfaces
{
    public interface IGetPupilsBySearch
    {
        Task<IEnumerable<WebPupil>> GetPupilsBySearchAsync(string search);
    }
}
