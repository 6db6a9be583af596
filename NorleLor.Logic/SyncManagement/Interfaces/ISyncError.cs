using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    /// <summary>
    /// Define an interface for sync error handling
    /// </summary>
    public interface ISyncError
    {
        /// <summary>
        /// Fires when the application is unable to get a connection to the server
        /// </summary>
        event EventHandler NoConnectionHandler;

        /// <summary>
        /// Fires when the application has an error when trying to get down the pupils from the server
        /// </summary>
        event EventHandler IsErrorHandler;

        /// <summary>
        /// Checks if there is a connection
        /// </summary>
        /// <returns></returns>
        Task<bool> HasConnectionAsync();
    }
}
