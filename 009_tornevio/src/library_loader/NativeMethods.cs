using System.Runtime.InteropServices;

namespace tornevio.library_loader;

/// <summary>
/// Raw kernel32 imports. Callers must check the returned pointers for zero and read the last error
/// themselves.
/// </summary>
internal static class NativeMethods
{
     /// <summary>
    /// Loads a library into the current process' address space and returns a pointer (address) of that library.
    /// </summary>
    /// <param name="fileName">
    /// Name of the library to load. Please note, that it must be fully-qualified.
    /// Please prefix with \\?\ if you want to be able to access more than 260 characters.
    /// </param>
    /// <returns>
    /// Value of the loaded library's handle (address in memory where it is loaded). If library could not be loaded, it will be <c>IntPtr.Zero</c>.
    /// </returns>
    [DllImport("kernel32", EntryPoint = "LoadLibraryW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr LoadLibrary(
        [In] [MarshalAs(UnmanagedType.LPWStr)]
        string fileName
    );

    /// <summary>
    /// Frees (unloads) a library that was previously loaded.
    /// </summary>
    /// <param name="libraryHandle">Handle to a previously loaded library.</param>
    [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
    public static extern void FreeLibrary(
        [In] IntPtr libraryHandle
    );

    /// <summary>
    /// Loads a procedure within a library specified by libraryHandle.
    /// </summary>
    /// <param name="libraryHandle">Handle to a previously loaded library.</param>
    /// <param name="procName">Entry point to a library procedure. This must be the procedure NAME, NOT its MANGLED name (C# is not like C++).</param>
    /// <returns>If function entry point was found — pointer to it, otherwise <c>IntPtr.Zero</c>.</returns>
    [DllImport("kernel32", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
    public static extern IntPtr GetProcAddress(
        [In] nint libraryHandle,
        [In] [MarshalAs(UnmanagedType.LPStr)]
        string procName
    );
}
