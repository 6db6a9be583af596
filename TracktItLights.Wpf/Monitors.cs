/*
 * Builds a list of Screen records, one per display monitor, by calling EnumDisplayMonitors with a
 * callback that reads each monitor's full bounds and work-area size. GetScreens replaces the
 * shared static Screens list on each call, and the callback appends to it, so calls must not
 * overlap. CalculateDpiFactors reads the main window's device scale, and GetOS maps Windows
 * version numbers to the OS enum.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using WHandle = System.IntPtr;

namespace TracktItLights.Wpf
{
    internal static class Monitors
    {
        private enum OS
        {
            _2000,
            XP,
            Vista,
            _7,
            _8
        }

        /// <summary>
        /// Monitor bounds as reported by GetMonitorInfo. TopX and TopY are the monitor's top-left
        /// corner in desktop coordinates, so a monitor left of the primary has a negative TopX.
        /// </summary>
        internal sealed class Screen
        {
            /// <summary>
            /// Callers should note the argument order: work height comes before work width, unlike
            /// w before h.
            /// </summary>
            internal Screen(bool primary, int x, int y, int w, int h, int workH, int workW)
            {
                this.IsPrimary = primary;
                this.TopX = x;
                this.TopY = y;
                this.Width = w;
                this.Height = h;
                this.MaxWorkHeight = workH;
                this.MaxWorkWidth = workW;
            }

            internal bool IsPrimary
            {
                get;
                private set;
            }

            internal int TopX
            {
                get;
                private set;
            }

            internal int TopY
            {
                get;
                private set;
            }

            internal int Width
            {
                get;
                private set;
            }

            internal int Height
            {
                get;
                private set;
            }

            internal int MaxWorkHeight
            {
                get;
                private set;
            }

            internal int MaxWorkWidth
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Shared with MonitorEnumProc, which fills it during GetScreens.
        /// </summary>
        static List<Screen> Screens;

        internal static List<Screen> GetScreens()
        {
            Screens = new List<Screen>();
            // The delegate is held in a local for the duration of the call. EnumDisplayMonitors
            // runs the callback synchronously for each monitor before it returns.
            DisplayDevicesMethods.EnumMonitorsDelegate proc = new DisplayDevicesMethods.EnumMonitorsDelegate(MonitorEnumProc);

            IntPtr clipRect = IntPtr.Zero;
            IntPtr hdcMonitorInfo = IntPtr.Zero;
            // A zero device-context handle and a zero clip rectangle ask EnumDisplayMonitors for
            // every monitor on the desktop.
            DisplayDevicesMethods.EnumDisplayMonitors(hdcMonitorInfo, clipRect, proc, IntPtr.Zero);

            return Screens;

        }

        static bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref DisplayDevicesMethods.RECT rect, IntPtr dwData)
        {
            DisplayDevicesMethods.MONITORINFO mi = new DisplayDevicesMethods.MONITORINFO();
            
            // A monitor whose info cannot be read is left out of the list.
            if (DisplayDevicesMethods.GetMonitorInfo(hMonitor, mi))
            {
                int x = mi.rcMonitor.Left;
                int y = mi.rcMonitor.Top;
                // For a monitor with Left=1920, Top=0, Right=3840, Bottom=1080, this gives TopX
                // 1920, TopY 0, width 1920 and height 1080.
                int height = mi.rcMonitor.Bottom - mi.rcMonitor.Top;
                int width = mi.rcMonitor.Right - mi.rcMonitor.Left;

                // The work area leaves out the taskbar and docked bars. A 1080-high monitor with a
                // 40-pixel taskbar gives a work height of 1040.
                int workHeight = mi.rcWork.Bottom - mi.rcWork.Top;
                int workWidth = mi.rcWork.Right - mi.rcWork.Left;

                // Bit 1 of dwFlags is MONITORINFOF_PRIMARY.
                bool primary = (mi.dwFlags & 1) == 1;
                
                Screens.Add(new Screen(primary,x,y,width,height, workHeight, workWidth));
            }
            // Returning true lets the enumeration continue to the next monitor.
            return true;
        }
        /// <summary>
        /// M11 and M22 of TransformToDevice are device pixels per WPF unit, for example 1.25 at 120
        /// DPI. The main window must already have a presentation source, or FromVisual returns null
        /// and this throws.
        /// </summary>
        public static Tuple<double,double> CalculateDpiFactors()
        {
            var dpiMatrix = PresentationSource.FromVisual(Application.Current.MainWindow).CompositionTarget.TransformToDevice;
            double dpiFactorX = dpiMatrix.M11;
            double dpiFactorY = dpiMatrix.M22;

            return new Tuple<double, double>(dpiFactorX,dpiFactorY);
        }

        private static OS GetOS()
        {
            Version vs = Environment.OSVersion.Version;

            // Version 6.1 maps to _7, and 5.1 or 5.2 maps to XP. Any major or minor number outside
            // 5.0–5.2 and 6.0–6.2 falls through to the exception.
            switch (vs.Major)
            {
                case 5:
                    switch (vs.Minor)
                    {
                        case 0:
                            return OS._2000;

                        case 1:
                            return OS.XP;

                        case 2:
                            return OS.XP;
                    }
                    break;

                case 6:
                    switch (vs.Minor)
                    {
                        case 0:
                            return OS.Vista;

                        case 1:
                            return OS._7;

                        case 2:
                            return OS._8;
                    }
                    break;
            }
            throw new Exception("Strange OS");
        }
    }
}
