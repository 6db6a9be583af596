/*
 * Declares saving an incident report, returning whether it succeeded.
 */
using System.Threading.Tasks;
using NorleLor.Models.IncidentReporting;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface ISaveIncidentReport
    {
        Task<bool> SaveIncidentReportAsync(IncidentReport report);
    }
}
