/*
 * Declares one parameterless asynchronous upload whose only result is a bool flag.
 */
using System.Threading.Tasks;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    public interface IHttpUploadEvents
    {
        Task<bool> UploadRecentEventsAsync();
    }
}
