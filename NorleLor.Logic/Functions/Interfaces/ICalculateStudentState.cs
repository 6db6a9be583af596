/*
 * Declares point and state calculations for students in a class, for a list of students or for one
 * student against given categories.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface ICalculateStudentState
    {
        Task CalculateClassStudentPoints(IEnumerable<Student> students, Guid classId);

        Task CalculateCurrentStudentState(Student student, IEnumerable<BehaviourCategory> categories, Guid classId);

    }
}
