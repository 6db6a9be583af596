using System;

namespace NorleLor.ViewModels.CustomEventArgs
{
    /// <summary>
    /// The new value of an application setting, such as always on top.
    /// </summary>
    public class OnApplicationSettingChangedEventArgs : EventArgs
    {
        public OnApplicationSettingChangedEventArgs(bool value)
        {
            Value = value;
        }

        /// <summary>
        /// Read-only, so all handlers of one raised event see the same value.
        /// </summary>
        public bool Value { get; }
    }
}
