/*
 * Wraps two user32 calls: one finds the monitor that holds a window, the other reads that
 * monitor's bounds, using the structs they marshal.
 */
using System;
using System.Runtime.InteropServices;

namespace MonitorInterop;

public static class Struct
{
    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

    /// <summary>
    /// The MonitorInfo struct for monitor dimensions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x20)]
        public string DeviceName;

        public void Initialize()
        {
            // Size must be set before calling GetMonitorInfo. The fixed fields take 4 + 16 + 16 +
            // 4 = 40 bytes, and 32 device-name characters at two bytes each add 64, for 104 in
            // total.
            this.Size = 40 + (2 * 0x20);
            this.DeviceName = string.Empty;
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
