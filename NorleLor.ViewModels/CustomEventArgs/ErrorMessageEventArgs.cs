using System;

namespace NorleLor.ViewModels.CustomEventArgs
{
    /// <summary>
    /// The arguments of an error raised to the window.
    /// </summary>
    public class ErrorMessageEventArgs : EventArgs
    {
    }
}
