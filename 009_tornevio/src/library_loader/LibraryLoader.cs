using System.Runtime.InteropServices;
using NLog;
using tornevio.library_loader.Exceptions;

namespace tornevio.library_loader;

/// <summary>Load a library defined by a path name (either relative or fully-qualified).</summary>
public class LibraryLoader : IDisposable
{
    /// <summary>Logger used by this library loader. If null, no logging is performed.</summary>
    private readonly ILogger? _logger;

    /// <summary> Name of the library file IF FOUND. Could be empty. </summary>
    private readonly string _libraryFileName;

    /// <summary>
    /// Caches entry points by name so each is looked up with GetProcAddress once; cleared on
    /// Dispose because the addresses become invalid once the library is freed.
    /// </summary>
    private readonly Dictionary<string, nint> _libraryFunctions = new();
    /// <summary>
    /// Guards both the cache and the handle, so loading functions and unloading never interleave.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Value of the library handle IF FOUND. Could be <c>IntPtr.Zero</c>.</summary>
    private nint _libraryHandle;

    /// <summary>
    /// Loads a library from the specified file.
    /// </summary>
    /// <param name="libraryFileName">Name of a library file (DLL). Should be fully-qualified.</param>
    /// <param name="logger">Logger to be used by this library loader</param>
    public LibraryLoader(
        [In] string libraryFileName,
        [In] [Optional]
        ILogger? logger
    ) : this(libraryFileName, null, logger)
    {
    }


    /// <summary>
    /// Defines a way to verify a library file before loading it.
    /// </summary>
    /// <param name="libraryFileName">Name of a library file (DLL). Should be fully-qualified.</param>
    /// <param name="libraryVerificationCallback">Code to verify whether the library is OK to load. Returns <c>true</c> if OK, otherwise <c>false</c>.</param>
    /// <param name="logger">Logger to be used by this library loader</param>
    public LibraryLoader(
        [In] string libraryFileName,
        [In] [Optional] Func<string, bool>? libraryVerificationCallback,
        [In] [Optional]
        ILogger? logger
    )
    {
        // Assigned first so that the validation failures below can already be logged.
        _logger = logger;

        // validate library file name
        if (string.IsNullOrEmpty(libraryFileName))
        {
            _logger?.Error("Cannot load library because the file name was not provded");
            throw new ArgumentNullException(nameof(libraryFileName));
        }

        // Only fully-qualified paths are accepted, so a relative name like "foo.dll" is rejected
        // before LoadLibrary can resolve it through the DLL search order.
        if (!Path.IsPathFullyQualified(libraryFileName))
        {
            _logger?.Error("Cannot load library because the path is not fully qualified: " + libraryFileName);
            throw new ArgumentException("libraryFileName must be a fully-qualified absolute path. Got: " + libraryFileName, nameof(libraryFileName));
        }

        // Set before loading because the verification callback and every log and error message
        // read the path from this field.
        _libraryFileName = libraryFileName;

        // load the library
        internalLoadLibrary(libraryVerificationCallback);
    }

    /// <summary>
    /// Destructor — calls <see cref="Dispose"/> method.
    /// </summary>
    ~LibraryLoader()
    {
        // Runs only if Dispose was never called; after a successful Dispose the handle is zero and
        // this call returns at once.
        Dispose();
    }


    /// <summary>
    /// Disposes the library loader by unloading the loaded library (if any).
    /// </summary>
    public virtual void Dispose()
    {
        // Taking the lock here makes unload wait for any LoadFunction call in progress.
        lock (_lock)
        {
            // Makes Dispose safe to call more than once, including from the finalizer after an
            // explicit Dispose.
            if (_libraryHandle == IntPtr.Zero)
                // not loaded
                return;

            // Cleared before freeing so no cached address outlives the library it points into.
            _libraryFunctions.Clear();
            NativeMethods.FreeLibrary(_libraryHandle);
            // mark as unloaded
            _libraryHandle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Loads a library function. If the library function had been loaded before, returns it from cache.
    /// </summary>
    /// <param name="functionName">Entry point (name) of the library function</param>
    /// <typeparam name="T">The type (<see cref="Delegate"/>) of the function to load. For example <c>delegate int functionName(arg0, arg1, arg2)</c> for a function that receives 3 arguments and returns an <c>int</c>.</typeparam>
    /// <returns>A function of the desired type. A binding exception will be thrown if the function could not be found in the library OR if the library has not been loaded.</returns>
    public virtual T LoadFunction<T>([In] string functionName) where T : Delegate
    {
        // The lookup and insert must happen under one lock, or two threads could both miss and
        // then both Add the same key, which throws.
        lock (_lock)
        {
            // if the function was loaded before, return it
            if (_libraryFunctions.TryGetValue(functionName, out var functionAddr))
                return Marshal.GetDelegateForFunctionPointer<T>(functionAddr);

            // otherwise, load it
            functionAddr = NativeMethods.GetProcAddress(_libraryHandle, functionName);

            // no function found - raise an exception
            if (functionAddr == IntPtr.Zero)
                throw new LibraryFunctionNotFoundException(Marshal.GetLastWin32Error(), "Function " + functionName + " was not found in " + _libraryFileName);

            // Only successful lookups are cached; a missing function is looked up again on the
            // next call.
            _libraryFunctions.Add(functionName, functionAddr);
            return Marshal.GetDelegateForFunctionPointer<T>(functionAddr);
        }
    }

    /// <summary>
    /// Loads a library function. If the library function had been loaded before, returns it from cache.
    /// </summary>
    /// <typeparam name="T">The type (<see cref="Delegate"/>) of the function to load. For example <c>delegate int functionName(arg0, arg1, arg2)</c> for a function that receives 3 arguments and returns an <c>int</c>.</typeparam>
    /// <returns>A function of the desired type. A binding exception will be thrown if the function could not be found in the library OR if the library has not been loaded.</returns>
    /// <remarks>
    /// The function to be loaded will have the same name as the type (that is, its entry point will be the same as the name of its delegate)
    /// </remarks>
    public virtual T LoadFunction<T>() where T : Delegate
    {
        // just call LoadFunction with the same name as the type
        return LoadFunction<T>(typeof(T).Name);
    }

    /// <summary>
    /// The callback runs before LoadLibrary, so a rejected file is never mapped into the process
    /// and no handle is left to free.
    /// </summary>
    private void internalLoadLibrary(
        [In] [Optional] Func<string, bool>? libraryVerificationCallback
    )
    {
        _logger?.Info("Trying to load a library from: " + _libraryFileName);
        // if verification callback specified, invoke it, and if it doesn't succeed - raise an exception
        if (libraryVerificationCallback != null && !libraryVerificationCallback(_libraryFileName))
        {
            _logger?.Error("Library verification failed for " + _libraryFileName);
            throw new LibraryVerificationFailedException(_libraryFileName, "Failed to verify library: " + _libraryFileName);
        }

        _libraryHandle = NativeMethods.LoadLibrary(_libraryFileName);

        // raise an exception if the library failed to load
        if (_libraryHandle == IntPtr.Zero)
        {
            // Read right after the failed call, before logging, so no other call can overwrite the
            // last Win32 error.
            var errorCode = Marshal.GetLastWin32Error();
            _logger?.Error($"Failed to load library from {_libraryFileName}. ErrorCode={errorCode}.");
            throw new LibraryLoadFailedException(errorCode, "Failed to load library: " + _libraryFileName);
        }
        _logger?.Info("Library loaded successfully from " + _libraryFileName);
    }
}
