/*
 * Declares the user32 calls and structures for listing monitors. EnumDisplayMonitors calls the
 * delegate once for each monitor with its handle. GetMonitorInfo fills a MONITORINFO with that
 * monitor's full bounds (rcMonitor) and its work area (rcWork).
 */
using System;
using System.Runtime.InteropServices;

namespace TracktItLights.Wpf
{
    /// <summary>
    /// The user32 calls that list the display monitors and their work areas.
    /// </summary>
    internal static class DisplayDevicesMethods
    {
        /// <summary>
        /// Returning true lets the enumeration go on; returning false stops it.
        /// </summary>
        internal delegate bool EnumMonitorsDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT rect, IntPtr dwData);

        [DllImport("user32.dll")]
        internal static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, EnumMonitorsDelegate lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern bool GetMonitorInfo(IntPtr hMonitor, [In, Out] MONITORINFO lpmi);

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class MONITORINFO
        {
            /// <summary>
            /// GetMonitorInfo reads cbSize to learn the structure's size, so it is set when the
            /// object is made.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }
    }
}
