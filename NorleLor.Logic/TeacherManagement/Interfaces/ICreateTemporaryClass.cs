/*
 * Declares one asynchronous create call taking a name, a year Guid and a sequence of pupil Guids,
 * and returning a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorleLor.Logic.TeacherManagement.Interfaces
{
    public interface ICreateTemporaryClass
    {
        Task<bool> CreateTemporaryClassAsync(string className, Guid yearId, IEnumerable<Guid> pupilIds);
    }
}
