/*
 * Wraps one open driver adapter handle belonging to a WireGuardAPI and calls the native exports
 * held by that instance. The configuration, state and logging members go through AcquireHandle,
 * which fails once either the adapter or its owner is disposed. Configuration goes out by sizing,
 * serializing into a zeroed unmanaged buffer and passing it to the driver. It comes back through a
 * size probe, a bounded retry loop and Deserialize. Both paths wipe the buffer before freeing it.
 * Dispose closes the handle once and asks the owner to drop its tracking entry.
 */
using System;
using System.Runtime.InteropServices;

using Zenrora.WireGuard.API.Native;

namespace Zenrora.WireGuard.API;

internal sealed class WireGuardAdapter : IWireGuardAdapter
{
    private const int ErrorMoreData = 0xEA;
    /// <summary>
    /// Upper bound on buffer allocations in GetConfiguration while the driver keeps reporting that
    /// more space is needed.
    /// </summary>
    private const int GetConfigurationMaxAttempts = 5;

    private readonly WireGuardAPI _driver;
    private readonly string _name;
    private readonly ulong _luid;
    private IntPtr _handle;

    private bool _disposed;

    internal WireGuardAdapter(WireGuardAPI driver, IntPtr handle, string name)
    {
        _driver = driver;
        _handle = handle;
        _name = name;
        // The LUID is read once here and cached, so Luid keeps answering after the owning
        // WireGuardAPI is disposed.
        _driver._getLuid(handle, out NetLuid luid);
        _luid = luid.Value;
    }

    internal bool IsDisposed => _disposed;

    internal string Name => _name;

    public unsafe void SetConfiguration(WireGuardConfig config)
    {
        ArgumentNullException.ThrowIfNull(config, nameof(config));

        IntPtr handle = AcquireHandle();
        int bufferSize = ConfigSerializer.ComputeSerializedSize(config);
        _driver.Logger?.Debug(
            $"SetConfiguration: adapter='{_name}', {config.Peers.Count} peer(s), {bufferSize} byte buffer");

        IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // Serialize skips absent fields and padding; clearing first makes those bytes zero
            // instead of leftover heap contents.
            new Span<byte>((void*)buffer, bufferSize).Clear();
            ConfigSerializer.Serialize(config, buffer, bufferSize);

            if (!_driver._setConfig(handle, buffer, (uint)bufferSize))
            {
                int err = Marshal.GetLastWin32Error();
                _driver.Logger?.Error($"SetConfiguration('{_name}'): WireGuardSetConfiguration failed (Win32 error {err})");
                throw new WireGuardException("SetConfiguration", err);
            }
        }
        finally
        {
            // Wipes the serialized keys from unmanaged memory whether or not the driver call
            // succeeded.
            new Span<byte>((void*)buffer, bufferSize).Clear();
            Marshal.FreeHGlobal(buffer);
        }
    }

    public unsafe WireGuardConfig GetConfiguration()
    {
        IntPtr handle = AcquireHandle();

        uint size = 0;
        // Size probe: the call's return value is ignored and only the size written back is used; 0
        // is treated as failure.
        _driver._getConfig(handle, IntPtr.Zero, ref size);
        if (size == 0)
        {
            int err = Marshal.GetLastWin32Error();
            _driver.Logger?.Error($"GetConfiguration('{_name}'): size probe returned 0 (Win32 error {err})");
            throw new WireGuardException("GetConfiguration", err);
        }

        for (int attempt = 0; attempt < GetConfigurationMaxAttempts; attempt++)
        {
            // The driver can rewrite size on each attempt, so the int range is checked on every
            // pass.
            if (size > int.MaxValue)
            {
                throw new InvalidOperationException($"GetConfiguration reported size {size} exceeds int.MaxValue");
            }
            int bufferSize = (int)size;

            _driver.Logger?.Trace(
                $"GetConfiguration('{_name}'): attempt {attempt + 1}/{GetConfigurationMaxAttempts}, allocating {bufferSize} bytes");
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                // On success Deserialize gets the size the driver wrote back, not bufferSize.
                if (_driver._getConfig(handle, buffer, ref size))
                {
                    return ConfigSerializer.Deserialize(buffer, (int)size);
                }

                int err = Marshal.GetLastWin32Error();
                // Only ERROR_MORE_DATA retries, using the size the driver wrote back for the next
                // allocation; any other error throws.
                if (err != ErrorMoreData)
                {
                    _driver.Logger?.Error($"GetConfiguration('{_name}'): WireGuardGetConfiguration failed (Win32 error {err})");
                    throw new WireGuardException("GetConfiguration", err);
                }

                _driver.Logger?.Debug($"GetConfiguration('{_name}'): ERROR_MORE_DATA, required size now {size}, retrying");
            }
            finally
            {
                // Clears by the allocated bufferSize, since size may have changed during the call.
                new Span<byte>((void*)buffer, bufferSize).Clear();
                Marshal.FreeHGlobal(buffer);
            }
        }

        _driver.Logger?.Error(
            $"GetConfiguration('{_name}'): gave up after {GetConfigurationMaxAttempts} ERROR_MORE_DATA retries");
        throw new WireGuardException("GetConfiguration", ErrorMoreData);
    }

    public AdapterState State
    {
        get
        {
            IntPtr handle = AcquireHandle();
            if (!_driver._getState(handle, out uint state))
            {
                int err = Marshal.GetLastWin32Error();
                _driver.Logger?.Error($"GetState('{_name}'): WireGuardGetAdapterState failed (Win32 error {err})");
                throw new WireGuardException("GetState", err);
            }

            return (AdapterState)state;
        }
        set
        {
            IntPtr handle = AcquireHandle();
            _driver.Logger?.Info($"SetState('{_name}'): {value}");
            if (!_driver._setState(handle, (uint)value))
            {
                int err = Marshal.GetLastWin32Error();
                _driver.Logger?.Error($"SetState('{_name}', {value}): WireGuardSetAdapterState failed (Win32 error {err})");
                throw new WireGuardException("SetState", err);
            }
        }
    }

    public ulong Luid
    {
        get
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WireGuardAdapter), $"Adapter '{_name}' has been disposed");
            }
            return _luid;
        }
    }

    public void SetAdapterLogging(AdapterLogState state)
    {
        IntPtr handle = AcquireHandle();
        _driver.Logger?.Info($"SetAdapterLogging('{_name}'): {state}");
        if (!_driver._setAdapterLogging(handle, (uint)state))
        {
            int err = Marshal.GetLastWin32Error();
            _driver.Logger?.Error($"SetAdapterLogging('{_name}', {state}): WireGuardSetAdapterLogging failed (Win32 error {err})");
            throw new WireGuardException("SetAdapterLogging", err);
        }
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the handle is closed at most once.
        if (_disposed)
        {
            return;
        }

        // Mark as disposed before tearing down so any re-entry sees the
        // disposed state.
        _disposed = true;

        if (_handle != IntPtr.Zero)
        {
            try
            {
                _driver._close(_handle);
            }
            catch
            {
                // Closing is best-effort during dispose.
            }
            _handle = IntPtr.Zero;
        }

        // UntrackAdapter removes only this exact instance and returns early when the owner is
        // already disposed. That early return is how the owner's teardown loop avoids editing the
        // dictionary it has just cleared.
        _driver.UntrackAdapter(this);
    }

    private IntPtr AcquireHandle()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WireGuardAdapter), $"Adapter '{_name}' has been disposed");
        }
        // Checked after the adapter's own flag, so a disposed owner is reported even for an
        // adapter that is still open, because the owner unloads the native library on dispose.
        if (_driver.IsDisposed)
        {
            throw new ObjectDisposedException(nameof(WireGuardAPI), "Owning driver has been disposed");
        }
        return _handle;
    }
}
