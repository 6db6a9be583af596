/*
 * Declares renaming a class identified by id, returning whether it succeeded.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IEditClass
    {
        Task<bool> EditAsync(Guid classId, string newClassName);
    }
}
