/*
 * Wraps the native SDPv2 runtime (SdpV2API) with a lifecycle of initialize, configure tenant,
 * connect or reconnect, disconnect and uninitialize, and serializes those calls through one
 * semaphore. Channel state arrives as JSON through HandleStateChangedMessage, which records fatal
 * errors, updates the state tracker and raises StateChanged. Two gates can refuse dials: a
 * recorded fatal error type and a China license block tied to one endpoint address, and disconnect
 * or uninitialize clears both. Certificate refreshes trigger Reconnect, and runtime events are
 * forwarded as SdpV2Event after initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using sdpv2.api;
using sdpv2.api.constants;
using sdpv2.api.model;
using sdpv2.api.model.events;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using SdpV2Client.Abstractions;
using SdpV2Client.ConnectErrors;
using SdpV2Client.DisconnectErrors;
using SdpV2Client.Events;
using SdpV2Client.FatalErrors;
using SdpV2Client.Firefly;
using SdpV2Client.Notifications;
using SdpV2Client.Reconnection;
using SdpV2Client.ReconnectErrors;
using SdpV2Client.References;
using SdpV2Client.State;
using SdpV2Client.StateData;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace SdpV2Client;

public class SdpV2ConnectionManager : ISdpV2Manager, IDisposable
{
    private static readonly Logger Logger = LogManager.GetLogger("sdpv2");
    /// <summary>
    /// Native library expected next to the running executable and handed to SdpV2API on
    /// initialization.
    /// </summary>
    private static readonly string DllPath = Path.Combine(DorlaTorProcess.ExeDir, "sdpv2-client.dll");
    /// <summary>
    /// Owns the current channel state; each update is passed to the state data tracker and to the
    /// notifier's NotifyStateChanged callback.
    /// </summary>
    private readonly ChannelStateChanged _mChannelStateChanged;
    private SdpV2API _sdpv2;
    /// <summary>
    /// Count of 1 lets only one lifecycle operation run at a time; SemaphoreSlim is not reentrant,
    /// so code already holding it calls the private helpers rather than the public wrappers.
    /// </summary>
    private readonly SemaphoreSlim _connectionSemaphore = new(1);
    private IReferenceHolder _referenceHolder;
    private string _tenantId;
    /// <summary>
    /// Non-null means a fatal error was seen; connect and reconnect are refused until
    /// DisconnectAsync or uninitialization resets it to null.
    /// </summary>
    private volatile string _lastFatalErrorType;
    /// <summary>
    /// Endpoint address under a China license block, or null for no block; always read and written
    /// through Volatile or Interlocked.
    /// </summary>
    private string _chinaLicenseBlockedEndpoint;
    private readonly UserConfigManager _userConfigManager;
    private readonly IFatalErrorAudit _fatalErrorAudit;
    private readonly SdpV2ConnectionNotifier _connectionNotifier;
    private readonly IFireflyVersionProvider _fireflyVersionProvider;

    /// <summary>
    /// Read from app settings on every access; this is the address sent in ConnectionData, while
    /// the China gate compares the snapshot endpoint address instead.
    /// </summary>
    public static string SdpV2Address => ConfigurationManager.AppSettings["SdpV2.Address"];
    
    public ChannelState CurrentState => _mChannelStateChanged.GetState();
    
    /// <summary>
    /// Get the available events from the SDPv2 runtime.
    /// </summary>
    /// <returns>The list of available events.</returns>
    public List<Guid> GetAvailableEvents() => _sdpv2?.AvailableEvents;

    public event EventHandler<ChannelState> StateChanged;

    public event EventHandler<SdpV2RaisedEventArgs> SdpV2Event;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// A null fireflyVersionProvider skips restart requests and sends a null Firefly version in the
    /// connection data.
    /// </summary>
    public SdpV2ConnectionManager(IReferenceHolder referenceHolder, UserConfigManager userConfigManager, IFatalErrorAudit fatalErrorAudit, ISdpV2ReconnectDelayer reconnectDelayer, IFireflyVersionProvider fireflyVersionProvider = null)
    {
        Logger.Info("===================================== New service start ===================================");
        _referenceHolder = referenceHolder;
        _userConfigManager = userConfigManager;
        _fatalErrorAudit = fatalErrorAudit;
        _connectionNotifier = new SdpV2ConnectionNotifier(reconnectDelayer);
        // Every certificate refresh from the reference holder leads to a Reconnect attempt.
        _referenceHolder.OnCertificatesRefreshed += _OnCertificatesRefreshed;
        _fireflyVersionProvider = fireflyVersionProvider;
        _mChannelStateChanged = new ChannelStateChanged(
            new StateDataTracker(_userConfigManager, _fatalErrorAudit, _connectionNotifier.GetReconnectDelayer()), 
            _connectionNotifier.NotifyStateChanged);
    }

    /// <summary>
    /// Deserializes the runtime's state message, casts its numeric current_state to ChannelState,
    /// and passes state and data on; any exception is logged and the message dropped, so
    /// StateChanged is not raised for it.
    /// </summary>
    public void HandleStateChangedMessage(string jsonData)
    {
        try
        {
            var stateChangedEvent = JsonConvert.DeserializeObject<StateChangedEvent>(jsonData);
            var state = (ChannelState)stateChangedEvent.state.current_state;
            var data = stateChangedEvent.state.data;
            // Runs before the tracker update and the event, so StateChanged handlers already see
            // the fatal gate set.
            _TrackFatalError(state, data);
            _mChannelStateChanged.UpdateChannelState(state, data);
            StateChanged?.Invoke(this, state);
        }
        catch (JsonSerializationException ex)
        {
            Logger.Error(ex, "Failed to parse data for StateChanged message");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to parse data for StateChanged message");
        }
    }
    
    /// <summary>
    /// Error counts as active, so EnsureConnectedAsync takes the reconnect path from an error state
    /// instead of a fresh connect.
    /// </summary>
    public bool IsActive() => _mChannelStateChanged.GetState().IsAnyOf(ChannelState.Connected, ChannelState.Connecting, ChannelState.Error);
    
    /// <summary>
    /// Only Error states with data are examined, and a non-fatal error never clears an earlier
    /// fatal one.
    /// </summary>
    private void _TrackFatalError(ChannelState state, JObject data)
    {
        if (state != ChannelState.Error || data == null)
            return;
        try
        {
            var errorData = data.ToObject<ErrorStateData>();
            if (errorData is { IsFatal: true })
            {
                // An empty error type becomes "unknown" so the gate is still non-null and
                // therefore active.
                var errorType = string.IsNullOrEmpty(errorData.error_type) ? "unknown" : errorData.error_type;
                _lastFatalErrorType = errorType;
                Logger.Error("[SDPv2] Fatal channel error '" + LogDataSecurity.RemoveSensitiveData(errorType) + "'; connect/reconnect disabled until teardown");
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[SDPv2] Failed to evaluate fatal error");
        }
    }

    /// <summary>
    /// Sets the block only when the current snapshot endpoint is a China environment; otherwise the
    /// rejection is logged and ignored.
    /// </summary>
    public void MarkChinaLicenseMissing()
    {
        var endpoint = ConfigurationManager.SnapshotSdpV2Endpoint().Address;
        if (!ConfigurationManager.IsChinaEnvironment(endpoint))
        {
            // An older helper can reject once after the revert; the observed endpoint isn't in
            // the China set, so retry normally instead of locking out the engine.
            Logger.Info("[SDPv2] China license rejection observed after the revert; not blocking");
            return;
        }
        // Volatile write so connect paths on other threads see the block at once.
        Volatile.Write(ref _chinaLicenseBlockedEndpoint, endpoint);
        Logger.Info("[SDPv2] China license missing; blocking further dials to " + endpoint);
    }

    public void ClearChinaLicenseBlock()
    {
        if (Volatile.Read(ref _chinaLicenseBlockedEndpoint) == null)
        {
            return;
        }
        Volatile.Write(ref _chinaLicenseBlockedEndpoint, null);
        Logger.Info("[SDPv2] China license re-granted; dial block retired");
    }

    /// <summary>
    /// True when a China license block is active for the given endpoint, or when the endpoint is unknown
    /// while a block is active.
    /// </summary>
    private bool TryConsumeChinaLicenseBlock(string endpoint)
    {
        var blocked = Volatile.Read(ref _chinaLicenseBlockedEndpoint);
        if (blocked == null)
        {
            return false;
        }
        if (endpoint == null)
        {
            // can't classify the endpoint -> keep the gate up
            return true;
        }
        if (!string.Equals(blocked, endpoint, StringComparison.OrdinalIgnoreCase))
        {
            // endpoint changed since the block was set: heal the stale block
            Interlocked.CompareExchange(ref _chinaLicenseBlockedEndpoint, null, blocked);
            return false;
        }
        Logger.Warn("[SDPv2] Ignoring connect/reconnect: China license missing on this environment");
        return true;
    }
    
    /// <summary>
    /// Requires the Uninitialized state, creates the runtime and subscribes to its events only
    /// after Initialize succeeds; a failed initialize throws, so the method returns true or throws.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        var success = false;
        await _connectionSemaphore.WaitAsync();
        try
        {
            if (_mChannelStateChanged.GetState() != ChannelState.Uninitialized)
                throw new InvalidOperationException("[SDPv2] not in initialized state");
            _sdpv2 = new SdpV2API(DorlaTorProcess.ProductName, DllPath, null, Logger);
            success = await _sdpv2.Initialize();
            if (!success)
            {
                throw new InvalidOperationException("[SDPv2] Initialization failed");
            }
            _sdpv2.OnSDPv2Event += _OnSdpV2Event;
        }
        finally
        {
            _connectionSemaphore.Release();
        }
        return success;
    }

    /// <summary>
    /// Stores the tenant on a thread pool task; _Connect refuses to run until a tenant is set.
    /// </summary>
    public async Task Configure(string tenantId)
    {
        Logger.Trace("Starting SDPv2 manager configuration with tenantId: " + tenantId);
        await Task.Run(() =>
        {
            _tenantId = tenantId;
            Logger.Trace("TenantId set to: " + _tenantId);
        });
        Logger.Trace("SDPv2 manager configuration completed.");
    }

    public async Task<bool> EnsureConnectedAsync()
    {
        // The non-short-circuit | runs both checks, so both warnings are logged and a stale China
        // block is healed even when a fatal error already blocks.
        if (_IsFatalErrorActive() | TryConsumeChinaLicenseBlock(ConfigurationManager.SnapshotSdpV2Endpoint().Address))
        {
            return false;
        }

        // Active states (Connected, Connecting, Error) go through Reconnect, which re-checks the
        // gates; any other state restarts the Firefly module and dials fresh.
        if (IsActive())
        {
            return await Reconnect();
        }

        _fireflyVersionProvider?.RequestRestart();

        return await _Connect();
    }
    
    /// <summary>
    /// Check if the channel is in an active fatal-error state.
    /// </summary>
    private bool _IsFatalErrorActive()
    {
        var fatalError = _lastFatalErrorType;
        if (fatalError == null)
        {
            return false;
        }
        Logger.Warn("[SDPv2] Ignoring connect/reconnect due to fatal error '" + LogDataSecurity.RemoveSensitiveData(fatalError) + "'");
        return true;
    }
    
    /// <summary>
    /// Runs under the semaphore and throws if the tenant or certificates are missing; returns false
    /// when the dial address is China-blocked, true on success, and throws
    /// ConnectionFailedException when the runtime refuses.
    /// </summary>
    private async Task<bool> _Connect()
    {
        await _connectionSemaphore.WaitAsync();
        try
        {
            if (_tenantId == null)
                throw new InvalidOperationException("Tenant is not initialized");
            if (_referenceHolder.Certificates == null)
                throw new InvalidOperationException("Certificates are not initialized");

            var connectionParams = _GetSdpV2ConnectionData(out var dialAddress);
            if (connectionParams is null || TryConsumeChinaLicenseBlock(dialAddress))
            {
                // Resetting to Uninitialized makes IsActive false, so the next
                // EnsureConnectedAsync tries a fresh connect again.
                _mChannelStateChanged.UpdateChannelState(ChannelState.Uninitialized, null);
                return false;
            }
            
            //we are connecting, update state and send message
            _mChannelStateChanged.UpdateChannelState(ChannelState.Connecting, null);
            // Passes false here, whereas ReconnectWithParams passes true.
            _connectionNotifier.PrepareConnect(false);
            
            var success = await _sdpv2.Connect(connectionParams);
            Logger.Info($"[SDPv2] Connection result: {success}");
            
            if (!success)
            {
                // On failure a DNS refresh is requested and the state is rolled back to
                // Uninitialized before throwing, so clients do not stay in Connecting.
                _connectionNotifier.RefreshDns("Connection Failure");
                //we have failed to connect to the driver, so we need to change state so clients are aware of what happened
                _mChannelStateChanged.UpdateChannelState(ChannelState.Uninitialized, null);
                throw new ConnectionFailedException("Connection attempt failed");
            }
            
            return success;
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Connect to SDPv2 via an initialized SDPv2 manager.
    /// </summary>
    /// <returns>True if connected successfully</returns>
    public async Task<bool> Reconnect()
    {
        if (TryConsumeChinaLicenseBlock(ConfigurationManager.SnapshotSdpV2Endpoint().Address))
        {
            return false;
        }

        // Built outside the semaphore; this dereferences the reference holder's certificates
        // without the null check _Connect performs.
        var sdpV2ConnectionParams = _GetSdpV2ConnectionData(out var dialAddress);
        if (sdpV2ConnectionParams == null || TryConsumeChinaLicenseBlock(dialAddress))
        {
            return false;
        }

        //the reconnect logic here stems from the idea that when using a proxy module, when reconnecting, we need to restart the proxy module also

        //here we try to restart the proxy module agent (if one is loaded) when reconnecting
        _fireflyVersionProvider?.RequestRestart();
            
        return await ReconnectWithParams(sdpV2ConnectionParams);
    }

    /// <summary>
    /// Reconnect with a params object.
    /// </summary>
    /// <param name="paramsJson">The connection parameters.</param>
    /// <returns>True if the attempt is successful.</returns>
    public async Task<bool> ReconnectWithParams(string paramsJson)
    {
        if (_IsFatalErrorActive() | TryConsumeChinaLicenseBlock(ConfigurationManager.SnapshotSdpV2Endpoint().Address))
        {
            return false;
        }

        paramsJson = paramsJson ?? throw new ArgumentNullException(nameof(paramsJson));
        
        if (string.IsNullOrEmpty(paramsJson))
            throw new ArgumentException("Value cannot be null or empty.", nameof(paramsJson));
        
        await _connectionSemaphore.WaitAsync();
        try
        {
            // Unlike _Connect, a failed reconnect does not roll the state back; it requests a DNS
            // refresh and throws ReconnectRequestFailedException.
            _mChannelStateChanged.UpdateChannelState(ChannelState.Reconnecting, null);
            _connectionNotifier.PrepareConnect(true);
            var success = await _sdpv2.Reconnect(paramsJson);
            Logger.Info($"[SDPv2] Reconnect result: {success}");
            if (!success)
            {
                _connectionNotifier.RefreshDns("Connection Failure");
                throw new ReconnectRequestFailedException(null);
            }
            return success;
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }

    /// <summary>
    /// Disconnect from SDPv2
    /// </summary>
    /// <returns>True if disconnected successfully</returns>
    /// <exception cref="DisconnectRequestFailedException">If there has been an error within SDPv2</exception>
    public async Task<bool> DisconnectAsync()
    {
        await _connectionSemaphore.WaitAsync();
        try
        {
            Logger.Info("[SDPv2] Disconnect");
            return await _Disconnect();
        }
        finally
        {
            _lastFatalErrorType = null;
            Volatile.Write(ref _chinaLicenseBlockedEndpoint, null);
            _connectionSemaphore.Release();
        }
    }

    /// <summary>
    /// Callers must hold the semaphore; returns true or throws DisconnectRequestFailedException,
    /// and leaves channel state to the runtime's messages.
    /// </summary>
    private async Task<bool> _Disconnect()
    {
        Logger.Info("[SDPv2] Disconnecting...");
        var success = await _sdpv2.Disconnect();
        Logger.Info($"[SDPv2] Disconnect result: {success}");
        if (!success)
        {
            throw new DisconnectRequestFailedException(null);
        }
        //disconnected successfully
        return success;
    }

    public async Task<bool> UnInitializeAsync()
    {
        await _connectionSemaphore.WaitAsync();
        try
        {
            return await _Uninitialize();
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }

    /// <summary>
    /// A missing runtime counts as success; the finally clears both gates and drops the instance
    /// whether or not UnInitialize succeeds.
    /// </summary>
    private async Task<bool> _Uninitialize()
    {
        try
        {
            return _sdpv2 == null || await _sdpv2.UnInitialize();
        }
        finally
        {
            _lastFatalErrorType = null;
            Volatile.Write(ref _chinaLicenseBlockedEndpoint, null);
            _sdpv2 = null;
        }
    }

    /// <summary>
    /// Async void handler, so every exception is caught and logged here; an uncaught one would not
    /// reach the raiser of the event.
    /// </summary>
    private async void _OnCertificatesRefreshed(object sender, EventArgs args)
    {
        try
        {
            await Reconnect();
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Error reconnecting on certificate change");
        }
    }

    /// <summary>
    /// Subscribed in InitializeAsync; wraps the event id and raw JSON for SdpEventId and
    /// EventsJsonData consumers.
    /// </summary>
    private void _OnSdpV2Event(Guid eventId, string eventsJsonData) => SdpV2Event?.Invoke(this, new SdpV2RaisedEventArgs()
    {
        SdpEventId = eventId,
        EventsJsonData = eventsJsonData
    });
    
    /// <summary>
    /// Get the SDPv2 connection data from the certificates and installation id
    /// </summary>
    /// <returns>The connection data.</returns>
    private string _GetSdpV2ConnectionData(out string dialAddress)
    {
        var fireflyVersion = _fireflyVersionProvider?.GetFireflyVersion();
        Logger.Info("Firefly version: " + (fireflyVersion ?? "null"));
        var endpoint = ConfigurationManager.SnapshotSdpV2Endpoint();
        var address = endpoint.Address;
        dialAddress = address;
        var sdpV2ConnectionParams = new SdpV2ConnectionParams()
        {
            ConnectionData = new ConnectionData()
            {
                Address = SdpV2Address,
                TenantId = _tenantId,
                DeviceId = _referenceHolder.InstallationId,
                PrivateKey = _referenceHolder.Certificates.ExportPrivateKey(),
                ClientCertificate = _referenceHolder.Certificates.ExportClientCertificate(),
                CertificateAuthority = _referenceHolder.Certificates.ExportRootCertificate()
            },
            AgentData = new AgentData()
            {
                Platform = "windows",
                AppName = _referenceHolder.AppName,
                AppVersion = _referenceHolder.AppVersion,
                OsVersion = Environment.OSVersion.VersionString,
                AgentModules = new AgentModules()
                {
                    Firefly = new FireflyModule()
                    {
                        Version = fireflyVersion
                    }
                }
            }
        };
        Logger.Info("[SDPv2] Connecting to: " + sdpV2ConnectionParams.GetAddress() + " and tenant " + sdpV2ConnectionParams.GetTenantId());
        return sdpV2ConnectionParams.ToJson();
    }

    /// <summary>
    /// Blocks synchronously on the semaphore, disconnects only from the Connected state, then
    /// uninitializes, waiting on each task with GetResult.
    /// </summary>
    public void Dispose()
    {
        _connectionSemaphore.Wait();
        try
        {
            if (_mChannelStateChanged.GetState() == ChannelState.Connected)
            {
                _Disconnect().GetAwaiter().GetResult();
            }
            _Uninitialize().GetAwaiter().GetResult();
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }
}
