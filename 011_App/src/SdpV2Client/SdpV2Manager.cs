/*
 * Drives a single channel through the native agent library: it loads and unloads the library,
 * builds connection parameters from the current endpoint, tenant and device certificates, and
 * connects, reconnects or disconnects under one semaphore. Connect and reconnect requests go
 * through a parking throttle that is given a connection key built from endpoint, tenant, device
 * and certificate thumbprints, and a replay that runs later is discarded once a teardown
 * generation counter has moved on. Two gates stop dialing: a fatal error type recorded from agent
 * state events, and an environment marked as missing its China license. Stop and teardown clear
 * both gates. Agent state events feed the state machine and the registered listeners, and a
 * certificate refresh triggers a reconnect.
 */
using System.Security.Cryptography.X509Certificates;
using ChannelInfo;
using ChannelManagement;
using Channels.Default;
using Channels.Fallback;
using ConnectionThrottling;
using DeviceState;
using ErrorResponseFields;
using Machines;
using Newtonsoft.Json.Linq;
using ProfileSync;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using sdpv2.api;
using sdpv2.api.constants;
using sdpv2.api.model;
using sdpv2.api.model.events;
using Sessions.Context;
using SwgAgent;
using VpnStatusReporting;
using NLogLogManager = NLog.LogManager;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace SdpV2Client;

/// <summary>
/// Client-side wrapper around the SDPv2 agent library (sdpv2-client.dll)
/// </summary>
public class SdpV2Manager : IChannelManager, IDisposable
{
    private static readonly NLog.Logger Log = NLogLogManager.GetLogger("sdpv2");
    private static readonly string SdpV2ClientDllPath = Path.Combine(DorlaTorProcess.ExeDir, "sdpv2-client.dll");

    private readonly ChannelStateMachine _channelStateManager;

    /// <summary>
    /// Created and initialized by PauseChannelAsync and set back to null by TeardownCoreAsync, so
    /// it is null whenever the library is not loaded.
    /// </summary>
    private SdpV2API? _sdpV2Api;
    /// <summary>
    /// Holds one permit, so initialization, connect, reconnect, disconnect and teardown never
    /// overlap; each path releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock;
    private readonly IDeviceContextState _certificateManager;

    /// <summary>
    /// Set by Configure; ConnectGuardedAsync refuses to dial while it is still null.
    /// </summary>
    private volatile string? _tenantId;

    // Set when the agent reports a fatal channel error. Gates the connect/reconnect
    // entry points until teardown clears it.
    private volatile string? _fatalErrorType;

    /// <summary>
    /// True only between a successful PauseChannelAsync and the next teardown; the guarded connect
    /// and reconnect paths check it before dialing.
    /// </summary>
    private volatile bool _initialized;

    /// <summary>Environment whose China license is missing, or <c>null</c> when
    /// dials are not blocked.</summary>
    private string? _chinaLicenseMissingFor;

    private readonly UserConfigManager _user;
    private readonly UserProfileManager _config;
    private readonly ConnectionStatusReporter _statusReporter;
    private readonly SwgManager? _swgManager;
    private readonly ParkingThrottle _throttle;

    /// <summary>Bumped by <see cref="StopChannelAsync"/> and by teardown. Deferred
    /// connect/reconnect replays capture the value before they park so a replay that
    /// wakes after the channel was stopped is discarded.</summary>
    private int _teardownGeneration;

    private event EventHandler<ChannelState>? ChannelStateChanged;
    private event EventHandler<ChannelInfoEventArgs>? ChannelEventRaised;

    /// <summary>
    /// Starts as true and is only read and written through IsChannelActive and SetChannelActive.
    /// </summary>
    private volatile bool _pendingForeground;

    internal bool IsInitialized
    {
        get => _initialized;
        set => _initialized = value;
    }

    public ChannelState GetChannelState()
    {
        return _channelStateManager.CurrentState;
    }

    public List<Guid>? ListChannelIds()
    {
        return _sdpV2Api?.AvailableEvents;
    }

    public void AddChannelStateListener(EventHandler<ChannelState> handler)
    {
        ChannelStateChanged += handler;
    }

    public void RemoveChannelStateListener(EventHandler<ChannelState> handler)
    {
        ChannelStateChanged -= handler;
    }

    public void AddChannelEventListener(EventHandler<ChannelInfoEventArgs> handler)
    {
        ChannelEventRaised += handler;
    }

    public void RemoveChannelEventListener(EventHandler<ChannelInfoEventArgs> handler)
    {
        ChannelEventRaised -= handler;
    }

    /// <summary>
    /// Entry for DI factory
    /// </summary>
    public SdpV2Manager(
        IDeviceContextState certificateManager,
        UserConfigManager user,
        UserProfileManager config,
        YarkonEventReporter eventReporter,
        SwgManager? swgManager = null,
        TimeProvider? time = null)
    {
        _connectionLock = new SemaphoreSlim(1);
        // The channel counts as active until SetChannelActive(false) is called.
        _pendingForeground = true;
        Log.Info("===================================== New service start ===================================");
        _throttle = new ParkingThrottle(null, time);

        _certificateManager = certificateManager;
        _user = user;
        _config = config;
        _statusReporter = new ConnectionStatusReporter(eventReporter);

        // A certificate refresh leads to Reconnect, which goes through the same gates and throttle
        // as any other reconnect.
        _certificateManager.OnCertificatesRefreshed += OnCertificatesRefreshed;
        _swgManager = swgManager;
        _channelStateManager = new ChannelStateMachine(
            new SessionContext(_user, _config, _statusReporter.GetEventReporter()),
            _statusReporter.OnChannelStateChanged);
    }

    public bool IsChannelActive()
    {
        return _pendingForeground;
    }

    public void SetChannelActive(bool active)
    {
        _pendingForeground = active;
    }

    /// <summary>
    /// Handles a state event from the agent, mapping its numeric state onto ChannelState. A null
    /// event or a null state is only logged. Exceptions are logged and not rethrown, so one bad
    /// message does not stop later events from being handled.
    /// </summary>
    public void HandleStateChange(StateChangedEvent stateChanged)
    {
        if (stateChanged?.state == null)
        {
            Log.Warn("[SDPv2] StateChanged with no state; ignoring");
            return;
        }

        try
        {
            var state = (ChannelState)stateChanged.state.current_state;
            JObject data = stateChanged.state.data;
            // Runs before the state machine and listeners are updated, so the fatal gate is
            // already armed when a listener reacts to the Error state and tries to reconnect.
            CheckFatalError(state, data);
            _channelStateManager.ChangeState(state, data);
            ChannelStateChanged?.Invoke(this, state);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to handle StateChanged message");
        }
    }

    /// <summary>
    /// Error counts as busy, so ConnectGuardedAsync sends a connect request in that state down the
    /// reconnect path instead of a fresh connect.
    /// </summary>
    public bool IsBusy()
    {
        return _channelStateManager.CurrentState.IsAnyOf(ChannelState.Connected, ChannelState.Connecting, ChannelState.Error);
    }

    /// <summary>
    /// Arms the fatal gate only for an Error state with data whose error_type is classed as fatal.
    /// A non-fatal or missing error type leaves any earlier fatal value in place, because only stop
    /// and teardown clear it.
    /// </summary>
    private void CheckFatalError(ChannelState state, JObject? data)
    {
        if (state != ChannelState.Error || data == null)
            return;

        try
        {
            var errorType = ErrorFieldReader.GetErrorType(data);
            if (errorType == null)
            {
                Log.Error("[SDPv2] Error state carries no readable error_type; fatal gate not armed");
                return;
            }

            if (ErrorTypes.IsFatal(errorType))
            {
                _fatalErrorType = errorType;
                Log.Error("[SDPv2] Fatal channel error '" + LogDataSecurity.RemoveSensitiveData(errorType) +
                          "'; connect/reconnect disabled until teardown");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[SDPv2] Failed to evaluate fatal error");
        }
    }

    /// <summary>
    /// Marks the currently configured environment as missing its China license, but only if that
    /// environment is a China one. Otherwise the rejection is logged and ignored.
    /// </summary>
    public void ResetChannel()
    {
        var environment = ConfigurationManager.SnapshotSdpV2Endpoint().Item1;
        if (!ConfigurationManager.IsChinaEnvironment(environment))
        {
            Log.Info("[SDPv2] China license rejection observed after the revert; not blocking");
            return;
        }

        Volatile.Write(ref _chinaLicenseMissingFor, environment);
        Log.Info("[SDPv2] China license missing; blocking further dials to " + environment);
    }

    /// <summary>
    /// Clears the China license block, if one is set, so that dials are allowed again.
    /// </summary>
    public void OpenChannel()
    {
        if (Volatile.Read(ref _chinaLicenseMissingFor) == null)
            return;

        Volatile.Write(ref _chinaLicenseMissingFor, null);
        Log.Info("[SDPv2] China license re-granted; dial block retired");
    }

    /// <summary>
    /// Returns true only when a block is recorded and the environment is unknown (null) or matches
    /// the blocked one, ignoring case. For example, if "CN-Prod" is blocked and the endpoint now
    /// reads "us-prod", the block is dropped and false is returned.
    /// </summary>
    private bool IsChinaLicenseBlocked(string? environment)
    {
        var blockedFor = Volatile.Read(ref _chinaLicenseMissingFor);
        if (blockedFor == null)
            return false;
        if (environment == null)
            return true;

        if (!string.Equals(blockedFor, environment, StringComparison.OrdinalIgnoreCase))
        {
            // Compare-exchange clears the block only if it still names the same environment, so a
            // newer block set by another thread is not lost.
            Interlocked.CompareExchange(ref _chinaLicenseMissingFor, null, blockedFor);
            return false;
        }

        Log.Warn("[SDPv2] Ignoring connect/reconnect: China license missing on this environment");
        return true;
    }

    private bool IsFatalErrorBlocked()
    {
        var fatalErrorType = _fatalErrorType;
        if (fatalErrorType == null)
            return false;

        Log.Warn("[SDPv2] Ignoring connect/reconnect due to fatal error '" +
                 LogDataSecurity.RemoveSensitiveData(fatalErrorType) + "'");
        return true;
    }

    /// <summary>
    /// Runs the actual dial while holding the connection lock. Missing certificates throw. Missing
    /// parameters or a China block set the state to Disconnected and return false. A failed Connect
    /// reports the failure, sets Disconnected and throws ConnectionFailedException, so a false
    /// result only ever means the dial was never tried.
    /// </summary>
    private async Task<bool> ConnectCoreAsync()
    {
        await _connectionLock.WaitAsync();
        try
        {
            if (_certificateManager.Certificates == null)
                throw new InvalidOperationException("Certificates are not initialized");

            var paramsJson = BuildConnectionParams(out var environment);
            if (paramsJson == null)
            {
                _channelStateManager.ChangeState(ChannelState.Disconnected, null);
                return false;
            }

            // The environment checked here comes from the same endpoint snapshot used to build the
            // parameters, so the gate and the dial agree even if the configuration changes in
            // between.
            if (IsChinaLicenseBlocked(environment))
            {
                _channelStateManager.ChangeState(ChannelState.Disconnected, null);
                return false;
            }

            _channelStateManager.ChangeState(ChannelState.Connecting, null);
            _statusReporter.ReportAttempt(false);
            var connected = await _sdpV2Api!.Connect(paramsJson);
            Log.Info($"[SDPv2] Connection result: {connected}");
            if (!connected)
            {
                _statusReporter.ReportResult("Connection Failure");
                _channelStateManager.ChangeState(ChannelState.Disconnected, null);
                throw new ConnectionFailedException("Connection attempt failed");
            }

            return connected;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// The gates are checked up front, so a blocked request is never queued. The generation is read
    /// before the request is handed to the throttle, so the replay delegate can tell whether a stop
    /// or teardown happened while it waited.
    /// </summary>
    public Task<bool> StartChannelAsync()
    {
        if (IsConnectBlocked())
            return Task.FromResult(false);

        var generation = Volatile.Read(ref _teardownGeneration);
        return _throttle.RunThrottled("connect",
            ConnectGuardedAsync,
            () => IsReplayStale(generation) ? Task.FromResult(false) : ConnectGuardedAsync(),
            BuildConnectionKey);
    }

    /// <summary>
    /// Uses a fresh endpoint snapshot each time it is called, so the key reflects the configuration
    /// at that moment.
    /// </summary>
    internal string? BuildConnectionKey()
    {
        var (environment, address) = ConfigurationManager.SnapshotSdpV2Endpoint();
        return ComputeConnectionKey(environment, address, _tenantId, _certificateManager?.InstallationId,
            _certificateManager?.Certificates?.ClientCertificates);
    }

    /// <summary>
    /// Returns null when the environment is unknown or there are no client certificates. Otherwise
    /// the parts are joined with '|' and the thumbprints with ','. For example, environment "prod",
    /// address "a", tenant null, installation "i" and thumbprints AA and BB give "prod|a||i|AA,BB",
    /// because string.Join treats null as empty.
    /// </summary>
    internal static string? ComputeConnectionKey(string? environment, string? address, string? tenantId,
        string? installationId, X509Certificate2Collection? clientCertificates)
    {
        if (environment == null || clientCertificates == null || clientCertificates.Count == 0)
            return null;

        var thumbprints = string.Join(",", clientCertificates.OfType<X509Certificate2>().Select(c => c.Thumbprint));
        return string.Join("|", environment, address, tenantId, installationId, thumbprints);
    }

    private bool IsConnectBlocked()
    {
        var fatalBlocked = IsFatalErrorBlocked();
        var chinaBlocked = IsChinaLicenseBlocked(ConfigurationManager.SnapshotSdpV2Endpoint().Item1);
        // Non-short-circuit '|' makes both checks run, so the fatal warning is still logged and a
        // China block for a different environment is still cleared when the other gate is already
        // closed.
        return fatalBlocked | chinaBlocked;
    }

    /// <summary>
    /// Gates are checked again here because this method also runs as a deferred replay, by which
    /// time a gate may have closed. The lock is not taken here; ConnectCoreAsync and
    /// ReconnectWithParams take it themselves.
    /// </summary>
    private async Task<bool> ConnectGuardedAsync()
    {
        if (IsConnectBlocked())
            return false;

        if (IsBusy())
            return await ReconnectGuardedAsync();

        if (!_initialized || _sdpV2Api == null)
        {
            Log.Info("[SDPv2] Library is not initialized; refusing to connect");
            return false;
        }

        if (ConfigurationManager.SnapshotSdpV2Endpoint().Item1 == null)
        {
            Log.Error("[SDPv2] Environment not loaded; refusing to connect");
            return false;
        }

        if (_tenantId == null)
        {
            Log.Info("[SDPv2] Tenant is not initialized; refusing to connect");
            return false;
        }

        _swgManager?.RequestSplitTunnelingInit();
        return await ConnectCoreAsync();
    }

    /// <summary>
    /// Increments the generation and drops parked requests before waiting for the lock, so a replay
    /// that wakes up during the wait already sees that it is stale.
    /// </summary>
    public async Task<bool> StopChannelAsync()
    {
        Interlocked.Increment(ref _teardownGeneration);
        _throttle.DropParked("explicit disconnect");
        await _connectionLock.WaitAsync();
        try
        {
            Log.Info("[SDPv2] Disconnect");
            return await DisconnectCoreAsync();
        }
        finally
        {
            // Both gates are cleared in finally, so an explicit stop always reopens dialing, even
            // when the disconnect throws.
            _fatalErrorType = null;
            Volatile.Write(ref _chinaLicenseMissingFor, null);
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Checks only the China gate up front. The fatal gate is checked later in ReconnectWithParams,
    /// after the request has gone through the throttle.
    /// </summary>
    public Task<bool> Reconnect()
    {
        if (IsChinaLicenseBlocked(ConfigurationManager.SnapshotSdpV2Endpoint().Item1))
            return Task.FromResult(false);

        var generation = Volatile.Read(ref _teardownGeneration);
        return _throttle.RunThrottled("reconnect",
            ReconnectGuardedAsync,
            () => IsReplayStale(generation) ? Task.FromResult(false) : ReconnectAfterPark(),
            BuildConnectionKey);
    }

    /// <summary>
    /// A reconnect that waited in the throttle may find the channel already Disconnected. In that
    /// case it switches to the connect path, which applies the connect preconditions such as the
    /// tenant check.
    /// </summary>
    internal Task<bool> ReconnectAfterPark()
    {
        if (_channelStateManager.CurrentState != ChannelState.Disconnected)
            return ReconnectGuardedAsync();

        Log.Info("[SDPv2] Channel went Disconnected while the reconnect was parked; replaying as connect");
        return ConnectGuardedAsync();
    }

    /// <summary>
    /// A generation that differs from the captured one means StopChannelAsync or a teardown ran
    /// after the request was queued.
    /// </summary>
    internal bool IsReplayStale(int generation)
    {
        if (Volatile.Read(ref _teardownGeneration) == generation)
            return false;

        Log.Info("[SDPv2] Dropping replay: the channel was stopped while the request was parked");
        return true;
    }

    /// <summary>
    /// The China gate is checked twice: first against a fresh snapshot, then against the
    /// environment that BuildConnectionParams actually used.
    /// </summary>
    private async Task<bool> ReconnectGuardedAsync()
    {
        if (IsChinaLicenseBlocked(ConfigurationManager.SnapshotSdpV2Endpoint().Item1))
            return false;

        if (!_initialized)
        {
            Log.Info("[SDPv2] Library is not initialized; refusing to reconnect");
            return false;
        }

        var paramsJson = BuildConnectionParams(out var environment);
        if (paramsJson == null || IsChinaLicenseBlocked(environment))
            return false;

        _swgManager?.RequestSplitTunnelingInit();
        return await ReconnectWithParams(paramsJson);
    }

    /// <summary>
    /// A closed gate returns false before the arguments are validated, so a blocked call with null
    /// parameters does not throw. A successful status returns true without changing state here,
    /// leaving later state changes to the agent's events.
    /// </summary>
    internal async Task<bool> ReconnectWithParams(string? paramsJson)
    {
        var fatalBlocked = IsFatalErrorBlocked();
        var chinaBlocked = IsChinaLicenseBlocked(ConfigurationManager.SnapshotSdpV2Endpoint().Item1);
        if (fatalBlocked | chinaBlocked)
            return false;

        if (paramsJson == null)
            throw new ArgumentNullException(nameof(paramsJson));
        if (string.IsNullOrEmpty(paramsJson))
            throw new ArgumentException("Value cannot be null or empty.", nameof(paramsJson));

        await _connectionLock.WaitAsync();
        try
        {
            _channelStateManager.ChangeState(ChannelState.Reconnecting, null);
            _statusReporter.ReportAttempt(true);
            var status = await _sdpV2Api!.ReconnectWithStatus(paramsJson);
            Log.Info($"[SDPv2] Reconnect result: {status}");
            if (SdpV2Statuses.IsSuccess(status))
                return true;

            // A status refused before any dial is not counted as a failed attempt: the attempt is
            // reset and the channel is left Disconnected.
            if (SdpV2Statuses.IsRefusedBeforeDial(status))
            {
                Log.Info($"[SDPv2] Reconnect refused in a {status} state, leaving the channel down");
                _statusReporter.ResetAttempt();
                _channelStateManager.ChangeState(ChannelState.Disconnected, null);
                return false;
            }

            _statusReporter.ReportResult("Connection Failure");
            // Any other non-success status is reported as a failure and then thrown as
            // FallbackChannel.
            throw new FallbackChannel(null);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Stores the tenant id on a thread-pool task and completes once it is set; it does not
    /// connect.
    /// </summary>
    public async Task Configure(string tenantId)
    {
        Log.Trace("Starting SDPv2 manager configuration with tenantId: " + tenantId);
        await Task.Run(() =>
        {
            _tenantId = tenantId;
            Log.Trace("TenantId set to: " + _tenantId);
        });
        Log.Trace("SDPv2 manager configuration completed.");
    }

    /// <summary>
    /// Loads and initializes the native library. It needs the lock and a Disconnected state. If
    /// initialization fails, it throws with the API object assigned but _initialized still false,
    /// so the guarded connect paths keep refusing. Agent events are forwarded to listeners only
    /// after a successful initialization.
    /// </summary>
    public async Task<bool> PauseChannelAsync()
    {
        bool initialized;
        await _connectionLock.WaitAsync();
        try
        {
            if (_channelStateManager.CurrentState != ChannelState.Disconnected)
                throw new InvalidOperationException("[SDPv2] not in initialized state");

            _sdpV2Api = new SdpV2API(DorlaTorProcess.ProductName, SdpV2ClientDllPath, null, Log);
            initialized = await _sdpV2Api.Initialize();
            if (!initialized)
                throw new InvalidOperationException("[SDPv2] Initialization failed");

            _initialized = true;
            _sdpV2Api.OnSDPv2Event += RaiseChannelEvent;
        }
        finally
        {
            _connectionLock.Release();
        }

        return initialized;
    }

    /// <summary>
    /// Unloads the library through TeardownCoreAsync while holding the connection lock.
    /// </summary>
    public async Task<bool> ResumeChannelAsync()
    {
        await _connectionLock.WaitAsync();
        try
        {
            return await TeardownCoreAsync();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Disposes the throttle first so nothing new is replayed, then blocks on the lock. It
    /// disconnects only from the Connected state and always runs teardown.
    /// </summary>
    public void Dispose()
    {
        _throttle.Dispose();
        _connectionLock.Wait();
        try
        {
            if (_channelStateManager.CurrentState == ChannelState.Connected)
                DisconnectCoreAsync().GetAwaiter().GetResult();

            TeardownCoreAsync().GetAwaiter().GetResult();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// The null-forgiving access requires the library to be loaded. A false result from the agent
    /// is thrown as DefaultChannel, so this method returns only true.
    /// </summary>
    private async Task<bool> DisconnectCoreAsync()
    {
        Log.Info("[SDPv2] Disconnecting...");
        var disconnected = await _sdpV2Api!.Disconnect();
        Log.Info($"[SDPv2] Disconnect result: {disconnected}");
        if (!disconnected)
            throw new DefaultChannel(null);

        return disconnected;
    }

    /// <summary>
    /// Increments the generation, drops parked requests and clears _initialized before unloading,
    /// so concurrent guarded calls refuse to dial while the unload is in progress. The result is
    /// false when no library was loaded.
    /// </summary>
    private async Task<bool> TeardownCoreAsync()
    {
        bool result;
        Interlocked.Increment(ref _teardownGeneration);
        _throttle.DropParked("teardown");
        _initialized = false;
        try
        {
            var api = _sdpV2Api;
            result = api != null && await api.UnInitialize();
        }
        finally
        {
            // Runs even if UnInitialize throws, so the gates and the API reference are always
            // reset and a later PauseChannelAsync starts clean.
            _fatalErrorType = null;
            Volatile.Write(ref _chinaLicenseMissingFor, null);
            _sdpV2Api = null;
        }

        return result;
    }

    // Event handler for certificate change
    private async void OnCertificatesRefreshed(object? sender, EventArgs e)
    {
        try
        {
            await Reconnect();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Error reconnecting on certificate change");
        }
    }

    private void RaiseChannelEvent(Guid channelId, string channelName)
    {
        ChannelEventRaised?.Invoke(this, new ChannelInfoEventArgs { ChannelId = channelId, ChannelName = channelName });
    }

    /// <summary>
    /// Returns null, with environment also null, when the endpoint environment is not loaded.
    /// Otherwise it serializes the address, tenant, device id, exported key material and agent
    /// details to JSON. AgentInChina is derived from the same environment that is returned to the
    /// caller.
    /// </summary>
    private string? BuildConnectionParams(out string? environment)
    {
        var fireflyVersion = _swgManager?.GetFireflyVersion();
        Log.Info("Firefly version: " + (fireflyVersion ?? "null"));
        var (env, address) = ConfigurationManager.SnapshotSdpV2Endpoint();
        environment = env;
        if (env == null)
        {
            Log.Error("[SDPv2] Environment not loaded; refusing to build connection params");
            return null;
        }

        var connectionParams = new SdpV2ConnectionParams
        {
            ConnectionData = new ConnectionData
            {
                Address = address,
                TenantId = _tenantId,
                DeviceId = _certificateManager.InstallationId,
                PrivateKey = _certificateManager.Certificates.ExportPrivateKey(),
                ClientCertificate = _certificateManager.Certificates.ExportClientCertificate(),
                CertificateAuthority = _certificateManager.Certificates.ExportRootCertificate(),
                AgentInChina = ConfigurationManager.IsChinaEnvironment(env)
            },
            AgentData = new AgentData
            {
                Platform = "windows",
                AppName = _certificateManager.AppName,
                AppVersion = _certificateManager.AppVersion,
                OsVersion = Environment.OSVersion.VersionString,
                AgentModules = new AgentModules
                {
                    Firefly = new FireflyModule { Version = fireflyVersion }
                }
            }
        };

        Log.Info("[SDPv2] Connecting to: " + connectionParams.GetAddress() + " and tenant " + connectionParams.GetTenantId());
        Log.Info($"[SDPv2] agentInChina={connectionParams.ConnectionData.AgentInChina}");
        return connectionParams.ToJson();
    }
}
