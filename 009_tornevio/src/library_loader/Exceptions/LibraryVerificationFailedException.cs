using System.Runtime.InteropServices;

namespace tornevio.library_loader.Exceptions;

/// <summary>
/// Indicates that the user-supplied verification of library file has failed.
/// </summary>
public class LibraryVerificationFailedException : Exception
{
    /// <summary>
    /// Kept separately from the message so callers can read the path without parsing text.
    /// </summary>
    private readonly string _libraryFileName;

    /// <param name="libraryFileName">Path to the library file</param>
    /// <param name="message">Optional additional information about the exception.</param>
    public LibraryVerificationFailedException(
        [In] string libraryFileName,
        [In] [Optional] string? message
    ) : base(message)
    {
        // Stored as given; a null path is not rejected here.
        _libraryFileName = libraryFileName;
    }

    /// <summary>
    /// Path to the library that could not be verified
    /// </summary>
    public string LibraryFileName => _libraryFileName;
}
