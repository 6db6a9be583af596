using System;

namespace NorleLor.ViewModels.CustomEventArgs
{
    /// <summary>
    /// Raised when a school user has logged in: whether all the data is to be fetched again.
    /// </summary>
    public class LoginProEventArgs : EventArgs
    {
        /// <summary>
        /// The flag is fixed at construction, so every handler sees the same choice.
        /// </summary>
        public LoginProEventArgs(bool isRefreshAllData)
        {
            IsRefreshAllData = isRefreshAllData;
        }

        public bool IsRefreshAllData { get; }
    }
}
