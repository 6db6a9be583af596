/*
 * Declares pie chart data for a date range and category, for a selected class or for a set of
 * student ids, with single-category off by default.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PieArc.Models;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Reporting.Interfaces
{
    public interface IPieReport
    {
        Task<IEnumerable<PieArcItem>> GetPieReport(DateTime from, DateTime to, Class selectedClass,
            Guid categoryId, bool singleCategory = false);

        Task<IEnumerable<PieArcItem>> GetPieReport(DateTime from, DateTime to, IEnumerable<Guid> studentIds,
            Guid categoryId, bool singleCategory = false);
    }
}
