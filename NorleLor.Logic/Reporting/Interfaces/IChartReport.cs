using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BarGraphs.Models;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Reporting.Interfaces
{
    /// <summary>
    /// Both overloads share from, to, categoryId and singleCategory, and differ only in whether a
    /// Class or a set of pupil ids selects the data.
    /// </summary>
    public interface IChartReport
    {
        /// <summary>
        /// Fetches data based on the selected class.
        /// </summary>
        Task<IEnumerable<DuplexBarItemGroup>> GetBarChart(DateTime from, DateTime to, Class selectedClass, Guid categoryId, bool singleCategory = false);
        
        /// <summary>
        /// Fetches data based on a list of pupils (StudentIds).
        /// </summary>
        Task<IEnumerable<DuplexBarItemGroup>> GetBarChart(DateTime from, DateTime to, IEnumerable<Guid> studentIds, Guid categoryId, bool singleCategory = false);
    }
}
