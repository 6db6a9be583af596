/*
 * Declares fetching events, with an override flag that is off by default, and fetching a
 * DownloadModel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;
using NorleLor.Models.WebModels;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    public interface IHttpGetEvents
    {
        Task<IEnumerable<Event>> GetEventsAsync(bool isOverride = false);

        Task<DownloadModel> GetDataAsync();
    }
}
