/*
 * Declares the user32 calls and structures used to find the monitor that holds a window and to
 * read that monitor's bounds and work area.
 */
using System.Runtime.InteropServices;

namespace MonitorInterop
{
    public static class MonitorNativeApi
    {
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        public static extern bool GetMonitorInfo(nint hMonitor, ref MonitorInfoEx monitorInfo);

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        public static extern nint MonitorFromWindow(nint hwnd, uint flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MonitorInfoEx
        {
            public int Size;

            public NativeRect MonitorRect;

            public NativeRect WorkRect;

            public uint Flags;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;

            public void PrepareForCall()
            {
                // GetMonitorInfo reads Size to tell which structure it was given. With two-byte
                // characters the fields add up to 4 + 16 + 16 + 4 + 64 = 104 bytes.
                Size = 104;
                DeviceName = string.Empty;
            }
        }

        public struct NativeRect
        {
            public int Left;

            public int Top;

            public int Right;

            public int Bottom;
        }
    }
}
