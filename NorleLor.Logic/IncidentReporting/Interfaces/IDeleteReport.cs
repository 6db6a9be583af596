/*
 * Declares deleting a report by id, with no result returned.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface IDeleteReport
    {
        Task DeleteReportAsync(Guid reportId);
    }
}
