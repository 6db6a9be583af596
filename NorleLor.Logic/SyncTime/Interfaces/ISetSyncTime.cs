/*
 * Declares one asynchronous setter with no arguments, so the implementation chooses the value it
 * stores.
 */
using System.Threading.Tasks;

namespace NorleLor.Logic.SyncTime.Interfaces
{
    public interface ISetSyncTime
    {
        Task SetLastSyncTimeAsync();
    }
}
