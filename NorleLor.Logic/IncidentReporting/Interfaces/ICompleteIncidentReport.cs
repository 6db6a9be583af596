/*
 * Declares marking an incident report complete by id, returning success.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface ICompleteIncidentReport
    {
        Task<bool> CompleteIncidentReport(Guid incidentReportId);
    }
}
