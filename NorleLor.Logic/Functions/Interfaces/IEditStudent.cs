/*
 * Declares changing a student's first, middle and last names by student id.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IEditStudent
    {
        Task<bool> EditAsync(Guid studentId, string firstName, string middleNames, string lastName);
    }
}
