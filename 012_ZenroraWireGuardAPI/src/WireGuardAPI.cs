using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using NLog;

using tornevio.library_loader;

using Zenrora.WireGuard.API.Native;

namespace Zenrora.WireGuard.API;

/// <summary>
/// Loads wireguard.dll once and tracks the adapters opened through it, keyed by name without regard
/// to case.
/// </summary>
public sealed class WireGuardAPI : IWireGuardAPI
{
    private const int ErrorFileNotFound = 2;
    private const int DriverVersionMajorShift = 16;
    private const uint DriverVersionMinorMask = 0xFFFFu;

    private readonly string _tunnelType;
    private readonly ILogger? _logger;
    private LibraryLoader? _library;
    private bool _disposed;

    private readonly GCHandle _nativeLoggerHandle;
    private readonly WireGuardLoggerCallback _nativeLogger;

    internal readonly WireGuardCreateAdapter   _create;
    internal readonly WireGuardOpenAdapter     _open;
    internal readonly WireGuardCloseAdapter    _close;
    internal readonly WireGuardRemoveAdapter   _remove;
    internal readonly WireGuardGetAdapterLUID  _getLuid;
    internal readonly WireGuardSetConfiguration _setConfig;
    internal readonly WireGuardGetConfiguration _getConfig;
    internal readonly WireGuardSetAdapterState _setState;
    internal readonly WireGuardGetAdapterState _getState;
    internal readonly WireGuardSetLogger        _setLogger;
    internal readonly WireGuardSetAdapterLogging _setAdapterLogging;
    internal readonly WireGuardGetRunningDriverVersion _getDriverVersion;
    internal readonly WireGuardDeleteDriver _deleteDriver;

    /// <summary>
    /// Fires on the native logger thread for every log line wireguard.dll
    /// emits. <see cref="WireGuardLogLevel"/> is the native priority,
    /// <see cref="DateTime"/> is the native timestamp of the line (or the
    /// current UTC time when none is supplied), <c>string</c> is the message.
    /// Exceptions in the handler are caught and swallowed so a buggy consumer
    /// cannot propagate into the native callstack.
    /// </summary>
    public event Action<WireGuardLogLevel, DateTime, string>? NativeLogReceived;

    private readonly object _lock = new();
    private readonly Dictionary<string, WireGuardAdapter> _adapters = new(StringComparer.OrdinalIgnoreCase);

    internal ILogger? Logger => _logger;

    internal bool IsDisposed => _disposed;

    /// <summary>
    /// The tunnel type given here is passed to every CreateAdapter made through this instance.
    /// </summary>
    public WireGuardAPI(string libraryPath, string tunnelType, ILogger? logger = null)
    {
        if (string.IsNullOrEmpty(libraryPath))
        {
            throw new ArgumentException("libraryPath is required", nameof(libraryPath));
        }
        if (string.IsNullOrEmpty(tunnelType))
        {
            throw new ArgumentException("tunnelType is required", nameof(tunnelType));
        }
        _tunnelType = tunnelType;
        _logger = logger;

        _logger?.Info($"Loading wireguard.dll from '{libraryPath}' (tunnelType='{tunnelType}')");

        // Construct the LibraryLoader once, load every export from it, and
        // keep the instance in a field so Dispose unloads the module. If any
        // LoadFunction throws, the half-constructed loader is disposed before
        // the exception propagates to the caller.
        LibraryLoader loader = new(libraryPath, logger);
        try
        {
            _create        = loader.LoadFunction<WireGuardCreateAdapter>();
            _open          = loader.LoadFunction<WireGuardOpenAdapter>();
            _close         = loader.LoadFunction<WireGuardCloseAdapter>();
            _remove        = loader.LoadFunction<WireGuardRemoveAdapter>();
            _getLuid       = loader.LoadFunction<WireGuardGetAdapterLUID>();
            _setConfig     = loader.LoadFunction<WireGuardSetConfiguration>();
            _getConfig     = loader.LoadFunction<WireGuardGetConfiguration>();
            _setState      = loader.LoadFunction<WireGuardSetAdapterState>();
            _getState      = loader.LoadFunction<WireGuardGetAdapterState>();
            _setLogger        = loader.LoadFunction<WireGuardSetLogger>();
            _setAdapterLogging = loader.LoadFunction<WireGuardSetAdapterLogging>();
            _getDriverVersion = loader.LoadFunction<WireGuardGetRunningDriverVersion>();
            _deleteDriver     = loader.LoadFunction<WireGuardDeleteDriver>();

            // Stand up the native-side logger pipeline. wireguard.dll
            // calls this function pointer from its worker threads; the
            // delegate is held by a GCHandle so the GC cannot collect it
            // while the callback is registered. The handle is released in
            // DisposeCore, after WireGuardSetLogger(NULL) detaches the
            // callback.
            _nativeLogger = NativeLoggerDispatch;
            _nativeLoggerHandle = GCHandle.Alloc(_nativeLogger);
            _setLogger(Marshal.GetFunctionPointerForDelegate(_nativeLogger));
        }
        catch
        {
            // On a partial-load failure, release the callback handle and
            // the LibraryLoader before the exception propagates to the
            // caller.
            if (_nativeLoggerHandle.IsAllocated)
            {
                _nativeLoggerHandle.Free();
            }
            GC.SuppressFinalize(this);
            loader.Dispose();
            throw;
        }

        _library = loader;
    }

    public IWireGuardAdapter CreateAdapter(string name, Guid? requestedGuid = null)
    {
        ThrowIfDisposed();
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("name is required", nameof(name));
        }

        _logger?.Info($"CreateAdapter: name='{name}', requestedGuid={requestedGuid}");

        // Disposal is checked a second time under the lock because Dispose may have run between
        // the first check and taking the lock.
        lock (_lock)
        {
            ThrowIfDisposed();
            // Refuses a second live wrapper for the same name, and drops a stale disposed entry so
            // it can be replaced.
            ThrowIfNameAlreadyTracked(name, "CreateAdapter");

            IntPtr guidPtr = IntPtr.Zero;
            try
            {
                // The native side takes an optional GUID by pointer, so it is copied into
                // unmanaged memory only when a GUID is given; IntPtr.Zero stands for none.
                if (requestedGuid is { } guid)
                {
                    guidPtr = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
                    Marshal.StructureToPtr(guid, guidPtr, false);
                }

                IntPtr handle = _create(name, _tunnelType, guidPtr);
                if (handle == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    _logger?.Error($"CreateAdapter('{name}'): WireGuardCreateAdapter failed (Win32 error {err})");
                    throw new WireGuardException("CreateAdapter", err);
                }

                WireGuardAdapter adapter = new(this, handle, name);
                _adapters[name] = adapter;
                _logger?.Debug($"CreateAdapter: adapter '{name}' created");
                return adapter;
            }
            finally
            {
                if (guidPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(guidPtr);
                }
            }
        }
    }

    public IWireGuardAdapter OpenAdapter(string name)
    {
        ThrowIfDisposed();
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("name is required", nameof(name));
        }

        _logger?.Info($"OpenAdapter: name='{name}'");

        lock (_lock)
        {
            ThrowIfDisposed();
            ThrowIfNameAlreadyTracked(name, "OpenAdapter");

            IntPtr handle = _open(name);
            if (handle == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                _logger?.Error($"OpenAdapter('{name}'): WireGuardOpenAdapter failed (Win32 error {err})");
                throw new WireGuardException("OpenAdapter", err);
            }

            WireGuardAdapter adapter = new(this, handle, name);
            _adapters[name] = adapter;
            _logger?.Debug($"OpenAdapter: adapter '{name}' opened");
            return adapter;
        }
    }

    public void RemoveAdapter(string name)
    {
        ThrowIfDisposed();
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("name is required", nameof(name));
        }

        _logger?.Info($"RemoveAdapter: name='{name}'");

        lock (_lock)
        {
            ThrowIfDisposed();

            // An adapter that is open here must be disposed first, so its handle is never left
            // pointing at a removed device.
            if (_adapters.TryGetValue(name, out WireGuardAdapter? tracked) && !tracked.IsDisposed)
            {
                _logger?.Error($"RemoveAdapter('{name}'): adapter is open in this driver instance");
                throw new InvalidOperationException(
                    $"Adapter '{name}' is open in this driver instance; dispose it before calling RemoveAdapter");
            }

            if (!_remove(name))
            {
                int err = Marshal.GetLastWin32Error();
                _logger?.Error($"RemoveAdapter('{name}'): WireGuardRemoveAdapter failed (Win32 error {err})");
                throw new WireGuardException("RemoveAdapter", err);
            }

            _logger?.Debug($"RemoveAdapter: '{name}' removed");
        }
    }

    /// <summary>
    /// Errors are kept per name. An AggregateException is raised only when nothing at all was
    /// removed, so a partial success returns without error and the failures only reach the log.
    /// </summary>
    public void RemoveAdapters(IEnumerable<string> names)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(names);

        int removed = 0;
        List<Exception>? failures = null;
        foreach (string name in names)
        {
            try
            {
                RemoveAdapter(name);
                removed++;
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"RemoveAdapters: '{name}' failed");
                (failures ??= []).Add(ex);
            }
        }

        // An empty name list returns without doing anything, because failures stays null.
        if (removed == 0 && failures is { Count: > 0 })
        {
            throw new AggregateException(
                $"RemoveAdapters: no adapters removed",
                failures);
        }
    }

    public void InstallDriver(string infPath)
    {
        ThrowIfDisposed();
        if (string.IsNullOrEmpty(infPath))
        {
            throw new ArgumentException("infPath is required", nameof(infPath));
        }
        // SetupCopyOEMInfW is given a path here, and an absolute one is required so the result
        // never depends on the current directory.
        if (!Path.IsPathFullyQualified(infPath))
        {
            throw new ArgumentException($"infPath must be an absolute path, got '{infPath}'", nameof(infPath));
        }
        if (!File.Exists(infPath))
        {
            throw new ArgumentException($"infPath does not exist: '{infPath}'", nameof(infPath));
        }

        _logger?.Info($"InstallDriver: infPath='{infPath}'");
        if (!SetupApi.SetupCopyOemInf(infPath, IntPtr.Zero, 0, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero))
        {
            int err = Marshal.GetLastWin32Error();
            _logger?.Error($"InstallDriver('{infPath}'): SetupCopyOEMInfW failed (Win32 error {err})");
            throw new WireGuardException("InstallDriver", err);
        }
        _logger?.Debug($"InstallDriver: '{infPath}' installed");
    }

    public void UninstallDriver(string infName)
    {
        ThrowIfDisposed();
        if (string.IsNullOrEmpty(infName))
        {
            throw new ArgumentException("infName is required", nameof(infName));
        }
        // SetupUninstallOEMInfW takes the name of the oem INF file; anything with a directory part
        // is rejected, e.g. "C:\x\oem5.inf".
        if (infName != Path.GetFileName(infName))
        {
            throw new ArgumentException($"infName must be a bare filename without any path component, got '{infName}'", nameof(infName));
        }

        _logger?.Info($"UninstallDriver: infName='{infName}'");
        if (!SetupApi.SetupUninstallOemInf(infName, 0, IntPtr.Zero))
        {
            int err = Marshal.GetLastWin32Error();
            _logger?.Error($"UninstallDriver('{infName}'): SetupUninstallOEMInfW failed (Win32 error {err})");
            throw new WireGuardException("UninstallDriver", err);
        }
        _logger?.Debug($"UninstallDriver: '{infName}' uninstalled");
    }

    public void DeleteDriver()
    {
        ThrowIfDisposed();

        _logger?.Info("DeleteDriver: removing all WireGuard driver packages");

        lock (_lock)
        {
            ThrowIfDisposed();
            if (AnyLiveAdapterTracked())
            {
                // Same rationale as RemoveAdapter: an open adapter handle
                // must not outlive the driver it belongs to.
                _logger?.Error("DeleteDriver: one or more adapters are still open on this instance; dispose them first");
                throw new InvalidOperationException(
                    "One or more adapters are open in this driver instance; dispose them before DeleteDriver");
            }

            if (!_deleteDriver())
            {
                int err = Marshal.GetLastWin32Error();
                _logger?.Error($"DeleteDriver: WireGuardDeleteDriver failed (Win32 error {err})");
                throw new WireGuardException("DeleteDriver", err);
            }
        }
    }

    public Version? GetRunningDriverVersion()
    {
        ThrowIfDisposed();

        // Held under the same lock as every other entry-point that
        // touches _library so a concurrent Dispose can't free the
        // LibraryLoader between the ThrowIfDisposed check and the
        // native call returning.
        lock (_lock)
        {
        ThrowIfDisposed();

        uint packed = _getDriverVersion();
        // Zero is how the native call signals an error, so the last Win32 error decides between
        // "no driver" and a real failure.
        if (packed == 0)
        {
            // A zero result with ERROR_FILE_NOT_FOUND means no driver is
            // loaded; any other error code is a real failure.
            int err = Marshal.GetLastWin32Error();
            if (err == ErrorFileNotFound)
            {
                _logger?.Debug("GetRunningDriverVersion: no driver loaded");
                return null;
            }
            _logger?.Error($"GetRunningDriverVersion: WireGuardGetRunningDriverVersion failed (Win32 error {err})");
            throw new WireGuardException("GetRunningDriverVersion", err);
        }

        // The major version is in the high 16 bits and the minor in the low 16, e.g. 0x00010002
        // gives 1.2.
        int major = (unchecked((int)packed) >>> DriverVersionMajorShift) & 0xFFFF;
        int minor = (int)(packed & DriverVersionMinorMask);
        Version version = new(major, minor);
        _logger?.Debug($"GetRunningDriverVersion: {version}");
        return version;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    ~WireGuardAPI()
    {
        Dispose(disposing: false);
    }

    /// <summary>
    /// The finalizer path skips the lock and the adapter wrappers; it only detaches the logger,
    /// frees the handle and unloads the library.
    /// </summary>
    private void Dispose(bool disposing)
    {
        // The finalizer thread must never block, so _lock is only taken
        // on an explicit Dispose().
        if (disposing)
        {
            lock (_lock)
            {
                DisposeCore(disposing);
            }
        }
        else
        {
            DisposeCore(disposing);
        }
    }

    private void DisposeCore(bool disposing)
    {
        if (_disposed)
        {
            return;
        }
        // Mark before any best-effort cleanup so late WireGuardAdapter.Dispose()
        // calls against cached entries see `_disposed` and bail out before
        // touching the now-unloaded library pointers.
        _disposed = true;

        if (disposing)
        {
            _logger?.Info("Dispose: tearing down WireGuardAPI instance");
        }

        // Close every cached adapter first so we don't leak per-adapter
        // handles when the driver is torn down. Snapshot the values
        // before iterating. Only done on an explicit dispose; on the
        // finalizer thread the adapter objects may already be finalized.
        if (disposing)
        {
            // Copying to an array first is required because each adapter's Dispose calls
            // UntrackAdapter, which would change the dictionary mid-loop; Clear before the loop
            // makes those calls find nothing.
            WireGuardAdapter[] snapshot = new WireGuardAdapter[_adapters.Count];
            _adapters.Values.CopyTo(snapshot, 0);
            _adapters.Clear();
            foreach (WireGuardAdapter adapter in snapshot)
            {
                try
                {
                    adapter.Dispose();
                }
                catch
                {
                    // A failing close mid-teardown shouldn't short-circuit cleanup of
                    // the remaining adapters or the library itself.
                }
            }
        }

        // Detach the native callback before freeing its handle so wireguard.dll
        // can't call into a collected delegate on its next log event.
        try
        {
            _setLogger(IntPtr.Zero);
        }
        catch
        {
            // Detaching is best-effort during teardown.
        }
        // Clearing the event stops anything already subscribed from being called by a log line
        // that is still in flight.
        NativeLogReceived = null;
        if (_nativeLoggerHandle.IsAllocated)
        {
            _nativeLoggerHandle.Free();
        }

        // Unload the native library. Failures are swallowed only on the
        // finalizer path so the finalizer can finish.
        try
        {
            // On an explicit Dispose an unload failure is thrown to the caller; _disposed is
            // already true, so a later call returns at once.
            _library?.Dispose();
        }
        catch when (!disposing)
        {
        }
        _library = null;
    }

    /// <summary>
    /// Called from WireGuardAdapter.Dispose. The reference check keeps a stale wrapper from
    /// removing a newer adapter that uses the same name.
    /// </summary>
    internal void UntrackAdapter(WireGuardAdapter adapter)
    {
        // While the API disposes, _lock is already held on this thread and _adapters is already
        // cleared, so returning early avoids needless work.
        if (_disposed)
        {
            return;
        }
        lock (_lock)
        {
            if (_adapters.TryGetValue(adapter.Name, out WireGuardAdapter? tracked) && ReferenceEquals(tracked, adapter))
            {
                _adapters.Remove(adapter.Name);
            }
        }
    }

    private void ThrowIfNameAlreadyTracked(string name, string operation)
    {
        if (_adapters.TryGetValue(name, out WireGuardAdapter? tracked))
        {
            if (!tracked.IsDisposed)
            {
                _logger?.Error($"{operation}('{name}'): adapter with this name is already open in this driver instance");
                throw new InvalidOperationException(
                    $"Adapter '{name}' is already open in this driver instance; dispose it before calling {operation}");
            }
            _adapters.Remove(name);
        }
    }

    private bool AnyLiveAdapterTracked()
    {
        foreach (WireGuardAdapter adapter in _adapters.Values)
        {
            if (!adapter.IsDisposed)
            {
                return true;
            }
        }
        return false;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WireGuardAPI));
        }
    }

    /// <summary>
    /// Runs on native threads. The handler is copied to a local once, so an unsubscribe in between
    /// cannot cause a null call.
    /// </summary>
    private void NativeLoggerDispatch(uint level, ulong timestamp, string message)
    {
        // Fast path: nobody is listening.
        Action<WireGuardLogLevel, DateTime, string>? sink = NativeLogReceived;
        if (sink is null)
        {
            return;
        }
        try
        {
            // The native timestamp is FILETIME ticks in UTC; 0 means none was supplied, and the
            // current time is used in its place.
            DateTime utc = timestamp != 0
                ? DateTime.FromFileTimeUtc(unchecked((long)timestamp))
                : DateTime.UtcNow;
            sink((WireGuardLogLevel)level, utc, message);
        }
        catch
        {
            // Swallow - the native thread cannot unwind through us and a
            // user-supplied handler bug shouldn't take the process down.
        }
    }
}
