/*
 * Declares clearing the recent event log and the completed incident reports.
 */
using System.Threading.Tasks;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    public interface IClearUploads
    {
        Task ClearRecentEventLog();
        Task ClearCompleteIncidentReports();
    }

}
