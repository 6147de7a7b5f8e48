/*
 * Declares kernel32 imports for loading a native library at runtime, looking up one of its exports
 * by name, and unloading it again.
 */
using System;
using System.Runtime.InteropServices;

namespace sdpv2.utils
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns a zero handle on failure; SetLastError lets the cause be read afterwards.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr LoadLibrary([In, MarshalAs(UnmanagedType.LPWStr)] string fileName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern void FreeLibrary([In] IntPtr libraryHandle);

        /// <summary>
        /// Export names are ANSI strings, hence LPStr; a zero return means no export with that name
        /// was found.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr GetProcAddress([In] IntPtr libraryHandle, [In, MarshalAs(UnmanagedType.LPStr)] string procName);
    }
}
