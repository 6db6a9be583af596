/*
 * Declares building a class report as a pair of pie items and bar groups for a date range and
 * category, with single-category off by default.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BarGraphs.Models;
using PieArc.Models;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Reporting.Interfaces
{
    public interface IGetReport
    {
        Task<Tuple<IEnumerable<PieArcItem>, IEnumerable<DuplexBarItemGroup>>> GetReportClassAsync(DateTime from, DateTime to, Class selectedClass,
            Guid categoryId,bool singleCategory = false);
    }
}
