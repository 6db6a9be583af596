/*
 * Declares paired assign and remove calls, each taking a class Guid and then a pupil Guid and
 * returning a bool asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.TeacherManagement.Interfaces
{
    public interface IAssignPupilToClassTemporaryAssociation
    {
        Task<bool> AssignPupilToClassTemporaryAsync(Guid classId, Guid pupilId);
        Task<bool> RemovePupilToClassTemporaryAsync(Guid classId, Guid pupilId);
    }
}
