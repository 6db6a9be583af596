/*
 * Declares updating a completed incident report with the given update data, through an HTTP helper
 * supplied on each call.
 */
using System.Threading.Tasks;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Models.IncidentReporting;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface IUpdateCompletedIncidentReport
    {
        Task<bool> UpdateCompletedIncidentReportAsync(IHttpVerbs verbs,UpdateIncidentReport updateReport);
    }
}
