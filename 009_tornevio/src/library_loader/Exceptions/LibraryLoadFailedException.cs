/*
 * LibraryLoader throws this during construction when LoadLibrary returns a zero handle, passing
 * the last Win32 error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace tornevio.library_loader.Exceptions;

public class LibraryLoadFailedException(
    [In] int errorCode,
    [In] [Optional] string? message
) : Win32Exception(errorCode, message);
