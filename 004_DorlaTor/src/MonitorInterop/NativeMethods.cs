/*
 * Declares the user32 calls and marshalled structures used to find the monitor a window is on and
 * read its bounds and work area. MonitorFromWindow returns a monitor handle that is passed to
 * GetMonitorInfo with a MonitorInfoEx that was set up by Initialize first.
 */
using System.Runtime.InteropServices;

namespace MonitorInterop
{
    public static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        public static extern bool GetMonitorInfo(System.IntPtr hMonitor, ref MonitorInfoEx monitorInfo);
    
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        public static extern System.IntPtr MonitorFromWindow(System.IntPtr hwnd, uint flags); 
        
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        public struct MonitorInfoEx
        {
            public int Size;
            public Rect Monitor;
            public Rect WorkArea;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
            public string DeviceName;
    
            public void Initialize()
            {
                // GetMonitorInfo needs Size to be the structure's byte size. That is 4 + 16 + 16 +
                // 4 + 64 (32 two-byte characters) = 104, which assumes Auto marshals as Unicode.
                this.Size = 104;
                this.DeviceName = string.Empty;
            }
        }
        
        /// <summary>
        /// Field order matches the Win32 RECT; Right and Bottom are edge coordinates, not width and
        /// height.
        /// </summary>
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }    
    }
}
