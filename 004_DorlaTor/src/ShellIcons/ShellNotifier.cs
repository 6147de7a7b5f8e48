using System;
using System.Runtime.InteropServices;

namespace ShellIcons
{
    /// <summary>
    /// Tells the shell that file associations changed, so that it redraws the icons it caches
    /// (after an upgrade that brings new ones).
    /// </summary>
    public static class ShellNotifier
    {
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        public static void RefreshShellIcons()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }
}
