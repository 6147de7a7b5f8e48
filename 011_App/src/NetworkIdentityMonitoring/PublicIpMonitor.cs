using System.Net;
using System.Net.NetworkInformation;
using DeviceState;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Agent.Analytics;
using NLog;
using WebApiInterface = DorlaTor.Core.WebApiInterface;

namespace NetworkIdentityMonitoring;

/// <summary>
/// Tracks the device's physical network identity - the default adapter's index, local address,
/// default gateway and adapter id - and re-probes the agent public IP whenever that identity
/// changes and a route-free probe can be started.
/// </summary>
public sealed class PublicIpMonitor : IDisposable
{
    /// <summary>
    /// Default-adapter identity: adapter index plus the local address, default gateway and adapter id strings.
    /// </summary>
    private sealed record NetworkIdentity(int AdapterIndex, string AdapterIp, string GatewayIp, string AdapterId);

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Quiet period after the last network-change event before the identity is read.
    /// </summary>
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long to wait before re-reading the identity when the default route is absent.
    /// </summary>
    private static readonly TimeSpan BaselineResettleDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Identity recorded when there is no default route.
    /// </summary>
    private static readonly NetworkIdentity UnsafeIdentity = new(-1, string.Empty, string.Empty, string.Empty);

    private readonly INetworkInterfaceHelper _networkInterfaceHelper;
    private readonly IPublicIpSvc _publicIpSvc;
    private readonly IDeviceContextState _serviceContext;
    private readonly YarkonEventReporter _yarkonReporter;
    private readonly object _gate = new();
    private readonly ITimer _debounceTimer;
    private NetworkIdentity? _lastIdentity;
    private bool _baselineResetPending;
    private long _probeSequence;
    private long _invalidateSequence;
    private bool _disposed;
    private Task? _refreshTask;
    private TimeSpan _retryInterval = BaselineResettleDelay;

    internal Task? GetRefreshTask()
    {
        return _refreshTask;
    }

    private void SetRefreshTask(Task? refreshTask)
    {
        _refreshTask = refreshTask;
    }

    internal TimeSpan GetRetryInterval()
    {
        return _retryInterval;
    }

    internal void SetRetryInterval(TimeSpan retryInterval)
    {
        _retryInterval = retryInterval;
    }

    /// <param name="timeProvider">
    /// The clock the debounce is scheduled on.
    /// </param>
    internal PublicIpMonitor(INetworkInterfaceHelper networkInterfaceHelper, IPublicIpSvc publicIpSvc, IDeviceContextState serviceContext, YarkonEventReporter yarkonReporter, TimeProvider timeProvider)
    {
        _networkInterfaceHelper = networkInterfaceHelper ?? throw new ArgumentNullException(nameof(networkInterfaceHelper));
        _publicIpSvc = publicIpSvc ?? throw new ArgumentNullException(nameof(publicIpSvc));
        _serviceContext = serviceContext ?? throw new ArgumentNullException(nameof(serviceContext));
        _yarkonReporter = yarkonReporter ?? throw new ArgumentNullException(nameof(yarkonReporter));
        ArgumentNullException.ThrowIfNull(timeProvider);

        // Created disarmed; only ScheduleProbe or the resettle path arms it, always as a one-shot.
        _debounceTimer = timeProvider.CreateTimer(
            ResolveCurrentIdentityAfterQuietDown, null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // Subscribing last means events only arrive once every field is set.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Stopped under the lock so no new callback is scheduled after the flag is set;
            // callbacks already running see the flag and return.
            _debounceTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        // Unsubscribed outside the lock; events raised meanwhile hit ScheduleProbe, which returns
        // once disposed.
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        _debounceTimer.Dispose();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        ScheduleProbe();
    }

    /// <summary>
    /// Restarts the quiet period: any resolution already in progress is superseded.
    /// </summary>
    internal void ScheduleProbe()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // A fresh event cancels any pending second look at a missing route and invalidates
            // reads already in flight.
            _baselineResetPending = false;
            _invalidateSequence++;
            // Each event pushes the single-shot timer out again, so a burst of changes yields one
            // read two seconds after the last.
            _debounceTimer.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Records the current identity as the baseline unless one is already cached. When the default
    /// route is absent, waits the retry interval and reads again; if it is still absent, the
    /// no-route identity becomes the baseline.
    /// </summary>
    internal void SeedBaseline()
    {
        NetworkIdentity? defaultRoute = ReadDefaultRoute();
        if (defaultRoute is null)
        {
            // Blocks the calling thread for the retry interval, one second by default.
            Thread.Sleep(GetRetryInterval());
            defaultRoute = ReadDefaultRoute() ?? UnsafeIdentity;
        }

        lock (_gate)
        {
            // A baseline already set by a timer pass wins over this seed.
            _lastIdentity ??= defaultRoute;
        }
    }

    private NetworkIdentity? ReadDefaultRoute()
    {
        try
        {
            return ReadCurrentIdentity();
        }
        catch (Exception e)
        {
            Logger.Warn(e, "Failed to read the network identity while seeding the baseline");
            return null;
        }
    }

    /// <summary>
    /// Runs after the quiet period. Re-reads the identity, and only when it has actually changed
    /// and a route-free probe could be started re-probes the public IP.
    /// </summary>
    private void ResolveCurrentIdentityAfterQuietDown(object? state)
    {
        long invalidateSequence;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Snapshot taken before the unlocked read so a change during that read can be
            // detected.
            invalidateSequence = _invalidateSequence;
        }

        NetworkIdentity? identity;
        try
        {
            identity = ReadCurrentIdentity();
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to read the network identity for the public IP refresh");
            return;
        }

        long probeSequence;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // A network change arrived while the identity was being read, so this result is stale
            // and the newer timer pass owns the decision.
            if (invalidateSequence != _invalidateSequence)
            {
                return;
            }

            // The first missing route is treated as a possible transient gap: one more read after
            // the resettle delay, and only a second miss records the no-route identity.
            if (identity is null && !_baselineResetPending)
            {
                _baselineResetPending = true;
                _debounceTimer.Change(BaselineResettleDelay, Timeout.InfiniteTimeSpan);
                return;
            }

            _baselineResetPending = false;
            identity ??= UnsafeIdentity;

            // With no baseline yet, the first reading only seeds it; there is nothing to compare
            // against, so no probe is started.
            if (_lastIdentity is null)
            {
                _lastIdentity = identity;
                return;
            }

            // Records compare by value, so an event that leaves index, addresses and adapter id
            // the same causes no probe.
            if (identity.Equals(_lastIdentity))
            {
                return;
            }

            // Losing the route updates the baseline without probing, so the cached public IP
            // survives until a real network returns.
            if (identity.Equals(UnsafeIdentity))
            {
                _lastIdentity = identity;
                Logger.Info("Default network lost - holding the cached public IP until one returns");
                return;
            }

            // If the probe cannot start, the baseline is left unchanged so the same change still
            // counts as new on a later pass.
            if (!_serviceContext.BeginPublicIpProbe().IsConnected())
            {
                Logger.Trace("Physical network changed while a tunnel may be up - deferring to a route-free pass");
                return;
            }

            // Each started probe takes a new number; an older probe that finishes late sees a
            // mismatch and leaves the cached address alone.
            _lastIdentity = identity;
            probeSequence = _probeSequence + 1;
            _probeSequence = probeSequence;
        }

        Logger.Info("Physical network changed - re-resolving the agent public IP");
        // Opened before the task is queued so the reporter sees the operation as pending from the
        // moment it is scheduled.
        _yarkonReporter.BeginPendingOperation();
        SetRefreshTask(Task.Run(() => RefreshPublicIpAsync(probeSequence)));
    }

    /// <summary>
    /// Probes the public IP visible from the current network. When the probe cannot resolve an
    /// address and no newer probe has started since, the cached address is cleared.
    /// </summary>
    private async Task RefreshPublicIpAsync(long probeSequence)
    {
        try
        {
            WebApiInterface.GeoIpResultType resultType;
            try
            {
                WebApiInterface.GeoIpResult result = await _publicIpSvc.GetPublicIp();
                resultType = result.ResultType;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Public IP refresh after a network change failed");
                resultType = WebApiInterface.GeoIpResultType.UnknownError;
            }

            // Only an unresolved result clears the cache; any other result type leaves the stored
            // address in place.
            if (resultType == WebApiInterface.GeoIpResultType.UnknownError && IsCurrentProbe(probeSequence))
            {
                Logger.Info("Public IP probe did not resolve an address after a network change - clearing the cached address");
                _serviceContext.ClearCachedPublicIp();
            }
        }
        finally
        {
            // Paired with the BeginPendingOperation call made before the task starts, so it runs
            // even when the probe throws.
            _yarkonReporter.EndPendingOperation();
        }
    }

    private bool IsCurrentProbe(long probeSequence)
    {
        lock (_gate)
        {
            // A disposed monitor never clears the cache, even for the newest probe.
            return !_disposed && probeSequence == _probeSequence;
        }
    }

    /// <returns>
    /// The identity currently reported by the default network adapter, or null when the adapter
    /// or its default route is absent.
    /// </returns>
    private NetworkIdentity? ReadCurrentIdentity()
    {
        (IPAddress? currentDefaultAdapterIp, IPAddress? currentDefaultGatewayIp, int adapterIndex, string adapterId) result = _networkInterfaceHelper.GetDefaultAdapterInformation();
        IPAddress? adapterIpAddress = result.currentDefaultAdapterIp;
        IPAddress? gatewayIpAddress = result.currentDefaultGatewayIp;
        int adapterIndex = result.adapterIndex;
        string adapterId = result.adapterId;

        // A negative index means no default adapter; the caller decides whether that becomes the
        // no-route identity.
        if (adapterIndex < 0)
        {
            return null;
        }

        return new NetworkIdentity(
            adapterIndex,
            gatewayIpAddress?.ToString() ?? string.Empty,
            adapterIpAddress?.ToString() ?? string.Empty,
            adapterId ?? string.Empty);
    }
}
