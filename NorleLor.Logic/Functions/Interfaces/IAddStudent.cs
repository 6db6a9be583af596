/*
 * Declares adding a student from separate first, middle and last names, alongside an obsolete
 * name-splitting method.
 */
using System;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IAddStudent
    {
        [Obsolete]
        string[] ParseStudentName(string name);

        Task<Student> AddAsync(string firstName, string middleNames, string lastName);
    }
}
