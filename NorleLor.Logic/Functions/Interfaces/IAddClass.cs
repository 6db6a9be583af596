/*
 * Declares creating a class by name, adding a student to a class by their ids, and generating a
 * demo class.
 */
using System;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IAddClass
    {
        Task<Class> AddAsync(string className);

        Task<bool> AddStudentToClass(Guid classId, Guid studentId);

        Task<Class> GenerateDemoClassAsync();
    }
}
