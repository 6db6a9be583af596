using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Models.Reporting;

namespace NorleLor.Logic.Functions
{
    /// <summary>
    /// Gives the points of the pupils of a class (for the star of the day and of the week)
    /// </summary>
    public class PointsManager : IGetPupilPoints
    {
        private IGetStudents _getStudents;
        private ICalculateStudentState _studentStateManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="PointsManager"/> class.
        /// </summary>
        /// <param name="getStudents">Gets the pupils of a class</param>
        /// <param name="studentStateManager">Calculates the points of the pupils in a class</param>
        public PointsManager(IGetStudents getStudents, ICalculateStudentState studentStateManager)
        {
            _getStudents = getStudents;
            _studentStateManager = studentStateManager;
        }

        /// <summary>
        /// Gets the points each pupil of the class has earned in it since the points were last reset.
        /// </summary>
        /// <param name="classId">Id of the class</param>
        /// <returns>The id of each pupil with the pupil's points</returns>
        public async Task<IEnumerable<Point>> GetPupilPointsByClassIdAsync(Guid classId)
        {
            var students = await _getStudents.GetClassStudentsAsync(classId);

            // GetClassStudentsAsync gives null for an empty class id; mapping it to an empty array
            // spares callers a null check.
            if (students == null)
            {
                return new Point[0];
            }

            // The result is not used. The projection below reads Points from the same student
            // objects, so this call must finish before it.
            await _studentStateManager.CalculateClassStudentPoints(students, classId);

            // The projection is made into an array at once, so later enumeration does not run the
            // query again.
            return students.Select(s => new Point { Id = s.Id, Points = s.Points }).ToArray();
        }
    }
}
