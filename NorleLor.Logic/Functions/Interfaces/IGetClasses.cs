/*
 * Declares class lookups in synchronous and asynchronous forms, a date-range query whose
 * includeDeleted flag defaults to true, and a check for whether classes and students exist.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IGetClasses
    {
        [Obsolete("Not currently in use so marked obsolete")]
        Task<Class> GetAsync(Guid classId);

        IEnumerable<Class> GetClasses();

        Task<IEnumerable<Class>> GetClassesAsync();

        IEnumerable<Class> GetClassesByDate(DateTime from, DateTime to, bool includeDeleted = true);

        Task<bool> GetHasClassesAndStudentsAsync();
    }
}
