/*
 * Declares class behaviour reports for one category over a date range, for a class by id or for a
 * class with a set of student ids; both overloads are marked obsolete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.Reporting;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Reporting.Interfaces
{
    public interface IClassReport
    {
        [Obsolete("not currently used")]
       Task<IEnumerable<ClassBehaviourReport>> GetClassReportByCategory(DateTime from, DateTime to,
            BehaviourCategory category, Guid classId);

        [Obsolete("not currently used")]
        Task<IEnumerable<ClassBehaviourReport>> GetClassReportByCategory(DateTime from, DateTime to,
            BehaviourCategory category, Guid classId, IEnumerable<Guid> studentIds);
    }
}
