/*
 * Declares three asynchronous reads over web models: two parameterless class listings, and a pupil
 * listing for one class chosen by its Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;
using NorleLor.Models.WebModels;

namespace NorleLor.Logic.TeacherManagement.Interfaces
{
    /// <summary>
    /// Gets teacher classes (for current academic year)
    /// </summary>
    public interface IGetTeacherClassesAsync
    {
        /// <summary>
        /// Both class listings return the same WebClass shape, so callers can handle either result
        /// the same way.
        /// </summary>
        Task<IEnumerable<WebClass>> GetTeacherClassesAsync();
        Task<IEnumerable<WebClass>> GetAllClassesAsync();
        Task<IEnumerable<WebPupil>> GetClassPupilsAsync(Guid classId);
    }
}
