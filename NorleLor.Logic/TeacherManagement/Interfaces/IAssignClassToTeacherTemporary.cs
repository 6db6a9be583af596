/*
 * Declares paired assign and remove operations keyed by one class Guid, each returning a bool
 * asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.TeacherManagement.Interfaces
{
    public interface IAssignClassToTeacherTemporary
    {
        Task<bool> AssignClassToTeacherTemporaryAsync(Guid classId);
        Task<bool> RemoveClassToTeacherTemporaryAsync(Guid classId);
    }
}
