/*
 * Declares one asynchronous read, taking no arguments, that returns a DateTime.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.SyncTime.Interfaces
{
    public interface IGetSyncTime
    {
        Task<DateTime> GetLastSyncTimeAsync();
    }
}
