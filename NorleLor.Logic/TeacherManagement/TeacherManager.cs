/*
 * Client for teacher class and pupil lookups and for temporary class assignments. It forwards each
 * call to the injected IHttpVerbs with a fixed relative path and holds no other state. GET methods
 * return the deserialized lists. POST methods send an anonymous object whose property names become
 * the request fields. DELETE methods carry the Ids in the path.
 */
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Logic.TeacherManagement.Interfaces;
using NorleLor.Models.WebModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorleLor.Logic.TeacherManagement
{
    public class TeacherManager : IGetTeacherClassesAsync, IGetTeacherYears, IGetPupilsBySearch, IAssignPupilToClassTemporaryAssociation,
                                  IAssignClassToTeacherTemporary, ICreateTemporaryClass
    {
        private IHttpVerbs _verbs;
        public TeacherManager(IHttpVerbs verbs)
        {
            _verbs = verbs;
        }
        public async Task<IEnumerable<WebClass>> GetAllClassesAsync()
        {
            return await _verbs.HttpGet<IEnumerable<WebClass>>("/class/all");
        }
        public async Task<IEnumerable<WebYear>> GetTeacherYearsAsync()
        {
            return await _verbs.HttpGet<IEnumerable<WebYear>>("/app/year/all");
        }
        public async Task<IEnumerable<WebPupil>> GetYearPupilsAsync(Guid yearId)
        {
            return await _verbs.HttpGet<IEnumerable<WebPupil>>($"/app/year/pupils/{yearId}");
        }
        public async Task<IEnumerable<WebClass>> GetTeacherClassesAsync()
        {
            return await _verbs.HttpGet<IEnumerable<WebClass>>("/class/classes");
        }
        public async Task<IEnumerable<WebPupil>> GetClassPupilsAsync(Guid classId)
        {
            return await _verbs.HttpGet<IEnumerable<WebPupil>>($"/class/pupils/{classId}");
        }
        public async Task<IEnumerable<WebPupil>> GetPupilsBySearchAsync(string search)
        {
            // The search text is escaped so it stays within one path segment; for example, "Ann
            // Lee" becomes "Ann%20Lee". A null search throws ArgumentNullException from
            // Uri.EscapeDataString.
            return await _verbs.HttpGet<IEnumerable<WebPupil>>("/class/pupils/search/" + Uri.EscapeDataString(search));
        }
        /// <summary>
        /// The bool result from HttpPost is passed through unchanged.
        /// </summary>
        public async Task<bool> AssignPupilToClassTemporaryAsync(Guid classId, Guid pupilId)
        {
            return await _verbs.HttpPost(new
            {
                classId = classId,
                pupilId = pupilId
            }, "/class/temp/pupil/assign");
        }
        public async Task<bool> AssignClassToTeacherTemporaryAsync(Guid classId)
        {
            var param = new
            {
                classId = classId
            };
            return await _verbs.HttpPost(param, "/class/temp/class/assign");
        }
        /// <summary>
        /// Undoes AssignClassToTeacherTemporaryAsync, using the same path with the class Id
        /// appended.
        /// </summary>
        public async Task<bool> RemoveClassToTeacherTemporaryAsync(Guid classId)
        {
            return await _verbs.HttpDelete($"/class/temp/class/assign/{classId}");
        }
        /// <summary>
        /// Undoes AssignPupilToClassTemporaryAsync. The class Id comes before the pupil Id in the
        /// path.
        /// </summary>
        public async Task<bool> RemovePupilToClassTemporaryAsync(Guid classId, Guid pupilId)
        {
            return await _verbs.HttpDelete($"/class/temp/pupil/assign/{classId}/{pupilId}");
        }
        public async Task<bool> CreateTemporaryClassAsync(string className, Guid yearId, IEnumerable<Guid> pupilIds)
        {
            return await _verbs.HttpPost(new
            {
                className = className,
                yearId = yearId,
                pupilIds = pupilIds
            }, "/class/newtempclass");
        }
    }
}
