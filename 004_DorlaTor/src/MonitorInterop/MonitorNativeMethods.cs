/*
 * Declares user32 calls that find the monitor holding a window and read that monitor's bounds and
 * work area. MonitorFromWindow returns the monitor handle, and GetMonitorInfo fills a MonitorInfo.
 * Init must set Size before the call, because the call reads Size to learn which structure it was
 * given.
 */
using System;
using System.Runtime.InteropServices;

namespace MonitorInterop
{
    public static class MonitorNativeMethods
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool GetMonitorInfo(nint hMonitor, ref MonitorInfo info);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MonitorInfo
        {
#pragma warning disable 169
#pragma warning disable 649
            public int Size;
            public NativeRect Monitor;
            public NativeRect WorkArea;
            public uint Flags;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,
                SizeConst = 32)]
            public string
                DeviceName; // szDevice

#pragma warning restore 169
#pragma warning restore 649
            public void Init()
            {
                // The 104 bytes, with two-byte characters, are 4 for Size, 16 for each of the two
                // rectangles, 4 for Flags and 64 for the 32-character device name.
                this.Size = 104; // Size of MONITORINFOEX
                this.DeviceName =
                    String.Empty; // Device name
            }
        }

        /// <summary>
        /// The field order matches the Win32 RECT layout of four 32-bit edges.
        /// </summary>
        public struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    }
}
