using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Vpn;
using SessionEvents;
using SettingsStorage;
using Tunnel.HostControl;
using VpnHostEvents;
using VpnHostIpc;

namespace VpnHostBridge;

/// <summary>
/// <see cref="ITunnelHostControl"/> implementation inside the main service for the
/// tunnel host split. Makes sure the host service exists and runs, connects to it
/// over IPC, forwards tunnel control calls and relays the host's status events.
///
/// Contract with upper callers:
///   1. <see cref="Start"/> is idempotent and waits until the host is connected.
///   2. A starting session starts the host ahead of the first connect.
///   3. The started handlers fire after the host is up and connected.
/// </summary>
internal sealed class VpnHostClient : ITunnelHostControl, IDisposable, ISessionListener
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan GateWaitTimeout = TimeSpan.FromSeconds(2);

    private readonly VpnHostConnector _connector;
    private readonly VpnHostEventRelay _relay;
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    private volatile bool _started;
    private volatile bool _tunnelStarted;
    private volatile bool _disposed;

    private event EventHandler<VpnHostStatusEvent>? StatusChanged;
    private event EventHandler? Started;

    public VpnHostClient(VpnHostConnector connector, VpnHostEventRelay relay)
    {
        _connector = connector;
        _relay = relay;
        _relay.StatusReceived += OnHostStatusReceived;
        _connector.ClientDropped += OnClientDropped;
    }

    public void AddHostStatusHandler(EventHandler<VpnHostStatusEvent> handler) => StatusChanged += handler;

    public void RemoveHostStatusHandler(EventHandler<VpnHostStatusEvent> handler) => StatusChanged -= handler;

    public void AddStarted(EventHandler handler) => Started += handler;

    public void RemoveStarted(EventHandler handler) => Started -= handler;

    /// <summary>
    /// Starts the host service, connects, and waits until the connection is up.
    /// Idempotent.
    /// </summary>
    public async Task Start(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_disposed || _started)
                return;

            // Service creation and start are synchronous and can block for up to 5 s while waiting
            // for Running. They run off the caller's thread, and the gate stays held the whole
            // time.
            await Task.Run(() => EnsureHostService(), ct).ConfigureAwait(false);
            // Dispose does not wait for the gate indefinitely and may have run during the service
            // wait, so the connect is skipped.
            if (_disposed)
                return;

            await _connector.ConnectAsync().ConfigureAwait(false);
            // This is set only after ConnectAsync succeeds. If the connect throws, _started stays
            // false and a later Start retries the whole sequence.
            _started = true;
        }
        finally
        {
            _gate.Release();
        }

        // The Started handlers run after the gate is released, so a handler may call
        // StartTunnelAsync or StopAsync. The early returns above also reach this point, so the
        // handlers fire on every Start call that gets the gate, including an already-started or
        // disposed client.
        try
        {
            Started?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "VpnHost started subscriber failed");
        }
    }

    /// <summary>
    /// Asks the host to shut down over IPC (best-effort) and releases the connection.
    /// </summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The tunnel flag is cleared first, so a drop caused by the shutdown itself is not
            // reported as a recoverable error.
            _tunnelStarted = false;
            if (_started && _connector.Svc != null)
            {
                try
                {
                    Log.Info("VpnHost shutdown requested over IPC");
                    await _connector.Svc.Shutdown().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Info(ex, "VpnHost Shutdown over IPC failed (host may already be down)");
                }
            }
            // The connector is released even if the Shutdown call failed, so the next Start
            // reconnects from scratch.
            ReleaseConnector();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StartTunnelAsync(StartTunnelArgs args)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_started || _connector.Svc == null)
                throw new InvalidOperationException("VpnHost is not connected; call Start first.");
            await _connector.Svc.StartTunnel(args).ConfigureAwait(false);
            // This is set only after the host accepts the start, so a failed StartTunnel never
            // makes a later drop look like a lost tunnel.
            _tunnelStarted = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Asks the host to tear down tunnel ownership while staying connected over
    /// IPC, so control-channel diagnostics (log severity) keep working.
    /// </summary>
    public async Task RestartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // This is cleared before StopTunnel. If StopTunnel throws, the flag stays false and
            // _started is unchanged.
            _tunnelStarted = false;
            if (_started && _connector.Svc != null)
                await _connector.Svc.StopTunnel().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Pushes the runtime log severity to the host. Runs through the same gate as
    /// lifecycle ops; skips, rather than blocks, if the gate is busy or the host
    /// isn't connected. Fire-and-forget: failures are only logged.
    /// </summary>
    public void PushLogSeverity(string severity)
    {
        _ = PushLogSeverityAsync(severity);
    }

    private async Task PushLogSeverityAsync(string severity)
    {
        try
        {
            // Unlike the lifecycle calls, this wait is bounded (2 s), and the push is dropped when
            // the gate is busy.
            if (!await _gate.WaitAsync(GateWaitTimeout).ConfigureAwait(false))
            {
                // Don't let log-severity churn pile unbounded waiters onto
                // the lifecycle gate behind a wedged lifecycle op.
                Log.Trace($"Log severity push skipped: gate not acquired within {GateWaitTimeout.TotalSeconds}s");
                return;
            }
            try
            {
                // Fire-and-forget pushes can arrive before Start or after teardown, and they are
                // silently ignored then.
                if (_disposed || !_started || _connector.Svc == null)
                    return;
                await _connector.Svc.SetLogSeverity(severity).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"Failed to push log severity '{severity}' to VpnHost");
        }
    }

    #region Session events

    async Task ISessionListener.OnSessionStarting(SettingsStore settings)
    {
        Log.Info("VpnHost pre-warm starting");
        try
        {
            await Start().ConfigureAwait(false);
            Log.Info("VpnHost pre-warm completed");
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "VpnHost pre-warm failed; the tunnel host will be started on the first connect");
        }
    }

    Task ISessionListener.OnSessionStarted(SettingsStore settings)
    {
        return Task.CompletedTask;
    }

    void ISessionListener.OnSessionEnded(SettingsStore settings)
    {
    }

    #endregion

    #region Lifecycle teardown

    public void Dispose()
    {
        if (_disposed)
            return;
        // This is set before waiting, so a Start that holds the gate bails out after its service
        // step and a drop handler returns early.
        _disposed = true;

        // Unsubscribing first stops relay and drop callbacks from running into a half-torn-down
        // client.
        _relay.StatusReceived -= OnHostStatusReceived;
        _connector.ClientDropped -= OnClientDropped;

        bool acquired;
        try
        {
            // Bounded: an unconditional wait would block service stop forever
            // behind a stuck lifecycle op that holds the gate but never yields.
            acquired = _gate.Wait(GateWaitTimeout);
        }
        catch (ObjectDisposedException)
        {
            // The gate may already be disposed elsewhere, so teardown is abandoned quietly.
            return;
        }

        // If the gate is not acquired within 2 s, the connector is left undisposed so service stop
        // is not held up.
        if (!acquired)
        {
            Log.Warn($"VpnHost IPC teardown skipped: gate not acquired within {GateWaitTimeout.TotalSeconds}s");
            return;
        }
        try
        {
            ReleaseConnector();
        }
        finally
        {
            _gate.Release();
        }
    }

    // Only called while the lifecycle gate is held.
    private void ReleaseConnector()
    {
        // Callers must hold _gate. Clearing _started makes later calls see the client as not
        // connected.
        _started = false;
        _connector.Dispose();
    }

    #endregion

    #region Host process management

    private void EnsureHostService()
    {
        var serviceName = DorlaTorProcess.VpnHostServiceName;
        if (!ServiceHelper.ServiceExists(serviceName))
        {
            // Any existing quotes are trimmed before the path is wrapped once in quotes, so a path
            // with spaces is not split and a pre-quoted path is not double-quoted.
            var cmd = "\"" + DorlaTorProcess.VpnHostExePath.Trim('"') + "\"";
            if (!ServiceHelper.CreateService(serviceName,
                cmd,
                ServiceAPIHelper.ServiceType.Win32OwnProcess,
                ServiceAPIHelper.ServiceStartType.DemandStart,
                ServiceAPIHelper.ServiceError.Normal,
                null,
                null))
                throw new InvalidOperationException("Failed to create the " + serviceName + " service");
        }
        // A service that exists but is stopped is started too. Create and start are separate
        // checks for that reason.
        if (ServiceHelper.GetServiceState(serviceName) != ServiceAPIHelper.ServiceState.Running)
        {
            if (!ServiceHelper.StartServiceByName(serviceName))
                throw new InvalidOperationException("Failed to start the " + serviceName + " service");
            if (!ServiceHelper.WaitServiceRunning(serviceName, 5000))
                throw new InvalidOperationException("The " + serviceName + " service did not reach the running state");
        }
    }

    #endregion

    #region Event handling

    private void OnHostStatusReceived(VpnHostStatusEvent e)
    {
        OnHostStatusChanged(e);
    }

    private void OnHostStatusChanged(VpnHostStatusEvent e)
    {
        try
        {
            StatusChanged?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            // A subscriber exception is logged rather than thrown, so it cannot break the relay or
            // the drop handler.
            Log.Error(ex, $"VpnHost status subscriber failed for state {e?.State}");
        }
    }

    private void OnClientDropped(object? sender, EventArgs e)
    {
        _ = HandleClientDropAsync();
    }

    private async Task HandleClientDropAsync()
    {
        try
        {
            bool surfaceError;
            // Waits without a timeout; Dispose may dispose the semaphore, and the
            // ObjectDisposedException handler below absorbs that case.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A drop that races with a reconnect, a stop or a dispose is ignored. Only a
                // connected, still-live client that lost its link is reset here.
                if (_disposed || !_started || _connector.IsConnected)
                    return;
                _started = false;
                // A drop is reported only if a tunnel was running. A drop while idle just clears
                // _started, so the next Start reconnects.
                surfaceError = _tunnelStarted;
                _tunnelStarted = false;
            }
            finally
            {
                _gate.Release();
            }

            if (!surfaceError)
                return;

            Log.Warn("VpnHost events client dropped while connected; surfacing recoverable error.");
            // This event is raised outside the gate, so subscribers can call back into lifecycle
            // methods without deadlocking.
            OnHostStatusChanged(new VpnHostStatusEvent
            {
                Protocol = ProtocolType.Auto,
                State = VPNConnectionState.Disconnected,
                Error = ConnectionErrorType.NetworkError,
                Recoverable = true
            });
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            Log.Error(ex, "VpnHost client-drop handling failed");
        }
    }

    #endregion
}
