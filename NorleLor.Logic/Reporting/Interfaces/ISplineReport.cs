/*
 * Declares spline chart data as string, string and double triples for a date range, class,
 * students and category, with a bar-chart results flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Reporting.Interfaces
{
    public interface ISplineReport
    {
        
        Task<IEnumerable<Tuple<string,string,double>>> GenerateSplineChartData(DateTime from, DateTime to, Class selectedClass, IEnumerable<Guid> studentIds, bool barChartResults, Guid categoryId, bool singleCategory = false);
    }
}
