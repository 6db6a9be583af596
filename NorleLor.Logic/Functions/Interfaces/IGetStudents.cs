/*
 * Declares student lookups by id, by class in synchronous and asynchronous forms, and by class
 * within a from and to date range, plus a status lookup for a set of student ids. Two name lookups
 * by id are still declared but marked obsolete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IGetStudents
    {
        Task<Student> GetAsync(Guid studentId);

        Task<IEnumerable<Student>> GetClassStudentsAsync(Guid classId);

        IEnumerable<Student> GetClassStudents(Guid classId);

        //gets a list of ids and their associated points score
        Task<IEnumerable<Tuple<Guid, uint>>> GetStudentStatusAsync(IEnumerable<Guid> studentIds);

        Task<IEnumerable<Student>> GetClassStudentsInDateRangeAsync(Guid classId, DateTime from, DateTime to);

        IEnumerable<Student> GetClassStudentsInDateRange(Guid classId, DateTime from, DateTime to);


        [Obsolete]
        string GetStudentNameById(Guid id);

        [Obsolete]
        string GetStudentNamesByIds(IEnumerable<Guid> ids);
    }
}
