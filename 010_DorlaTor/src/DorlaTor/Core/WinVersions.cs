using System;

namespace DorlaTor.Core
{
    /// <summary>
    /// Windows version checks of the tray icon.
    /// </summary>
    public static class WinVersions
    {
        /// <summary>
        /// Windows 7 is version 6.1.
        /// </summary>
        public static bool IsWin7OrHigher => OperatingSystem.IsWindowsVersionAtLeast(6, 1);
    }
}
