/*
 * Declares a single parameterless asynchronous call returning a bool, so callers get no detail
 * beyond that flag.
 */
using System.Threading.Tasks;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    public interface IHttpUploadIncidentReports
    {
        Task<bool> UploadCompletedIncidentReportsAsync();
    }
}
