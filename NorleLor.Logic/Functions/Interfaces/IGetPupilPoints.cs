/*
 * Declares fetching pupil point records for a class identified by its id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.Reporting;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IGetPupilPoints
    {
        Task<IEnumerable<Point>> GetPupilPointsByClassIdAsync(Guid classId);
    }
}
