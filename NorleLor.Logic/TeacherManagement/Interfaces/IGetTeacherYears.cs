using System;
using System.Collections.Generic;
using NorleLor.Models.StandardModels;
using NorleLor.Models.WebModels;
using System.Threading.Tasks;

namespace NorleLor.Logic.TeacherManagement.Interfaces
{
    /// <summary>
    /// Gets teacher years (only for current academic year)
    /// </summary>
    public interface IGetTeacherYears
    {
        Task<IEnumerable<WebYear>> GetTeacherYearsAsync();
        /// <summary>
        /// yearId selects the year whose pupils are returned.
        /// </summary>
        Task<IEnumerable<WebPupil>> GetYearPupilsAsync(Guid yearId);
    }
}
