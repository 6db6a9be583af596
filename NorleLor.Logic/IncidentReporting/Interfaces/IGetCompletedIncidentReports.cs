/*
 * Declares fetching completed incident reports through an HTTP helper that the caller passes in on
 * each call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.WebModels;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface IGetCompletedIncidentReports
    {
        Task<IEnumerable<CompletedIncidentReport>> GetCompletedIncidentReportsAsync(IHttpVerbs verbs);
    }
}
