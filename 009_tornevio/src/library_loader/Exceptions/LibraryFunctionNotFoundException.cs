/*
 * LibraryLoader.LoadFunction throws this when GetProcAddress returns zero, passing the last Win32
 * error code and naming the missing function.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace tornevio.library_loader.Exceptions;

public class LibraryFunctionNotFoundException(
    [In] int errorCode,
    [In] [Optional] string? message
) : Win32Exception(errorCode, message);
