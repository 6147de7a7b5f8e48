using System;
using System.Runtime.InteropServices;

namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Called first by every program's Main, before any library is loaded: limits the DLL search
    /// order of the process to the application directory, System32 and added directories, so the
    /// current directory and PATH are no longer searched.
    /// </summary>
    public static class DllSearchOrderHardening
    {
        private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
        private const int ERROR_MOD_NOT_FOUND = 126;
        private const int ERROR_PROC_NOT_FOUND = 127;

        [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetDefaultDllDirectories(uint directoryFlags);

        /// <summary>
        /// Returns 0 on success, otherwise a Win32 error code. Callers run this before logging is
        /// set up and log a non-zero code once it is, so no exception leaves here: where kernel32 or
        /// the export is missing (not Windows), the matching Win32 code is returned.
        /// </summary>
        public static int Apply()
        {
            try
            {
                return SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS) ? 0 : Marshal.GetLastWin32Error();
            }
            catch (DllNotFoundException)
            {
                return ERROR_MOD_NOT_FOUND;
            }
            catch (EntryPointNotFoundException)
            {
                return ERROR_PROC_NOT_FOUND;
            }
        }
    }
}
