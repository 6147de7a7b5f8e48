/*
 * Runs the secure web gateway and split tunneling on top of a native module reached through COM.
 * The constructor starts the module's initialization in the background, and every public operation
 * first awaits _initializationCompletion. Enabling SWG fetches a policy, picks and builds a
 * security engine once, then moves _swgState from Uninitialized to Initialized to Running;
 * disabling returns it to Initialized. Split tunneling keeps its own state and semaphore and
 * follows the same three states. Malware protection hangs off the engine start, with a background
 * retry loop while it stays off, and user notifications from the module are passed to handlers
 * added through AddNotificationHandler.
 */
#define EVBEZO_MALWARE_PROTECTION

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Castle.Core.Internal;
using ComCallbacks;
using ComInterop;
using EngineConfiguration;
using EngineTypes;
using Events;
using FeatureTypes;
using Features;
using FireflyEngine;
using FireflyProfiles;
using Lifecycle;
using MalwareProtection;
using Native;
using NetworkFilter;
using Newtonsoft.Json;
using NLog;
using Policies;
using Reporting;
using RouteManagement;
using Routing;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOnCache;
using DorlaTor.Core.WebApiInterface;
using SecurityEngines;
using Sessions;
using SplitTunnelingConfig;
using SwgCallbacks;
using SwgConfiguration;
using SwgEngine;
using SwgInterop;
using SwgReporting;
using SwgSettings;
using TunnelSettings;

namespace SecureWebGateway
{
    public class SwgManager
    {
        /// <summary>
        /// Wait between malware protection retries: 120000 ms is two minutes.
        /// </summary>
        private static readonly int RetryDelayMs = 120000;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly string EngineConfigFileName = "swgSecurityEngineConfig.json";
        /// <summary>
        /// Fixed path of the local engine settings file, read once in the constructor.
        /// </summary>
        private static readonly string EngineConfigFilePath = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), EngineConfigFileName);
        /// <summary>
        /// Signal that the native module finished starting. Every public entry point and every
        /// background start or stop awaits it first, so nothing touches the module early; if
        /// initialization faults, those awaits throw.
        /// </summary>
        private TaskCompletionSource _initializationCompletion;

        /// <summary>
        /// Serializes SWG enable, disable and stop so only one lifecycle change runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _swgLock;

        /// <summary>
        /// Serializes split tunneling start, refresh and stop, separately from _swgLock, so the two
        /// features never wait on each other.
        /// </summary>
        private readonly SemaphoreSlim _splitTunnelingLock;

        /// <summary>
        /// Guards the swap of _enableCancellation in RequestSetEnabled.
        /// </summary>
        private readonly object _enableLock;

        /// <summary>
        /// Token source of the newest RequestSetEnabled call; cancelling it makes an older request
        /// that is still waiting for _swgLock give up.
        /// </summary>
        private CancellationTokenSource _enableCancellation;
        /// <summary>
        /// Module handle filled by SwgNativeMethods.GetModule and handed to the engines, malware
        /// protection and split tunneling.
        /// </summary>
        private ICertificateRequest _swgModule;

        /// <summary>
        /// Second interface of the same module, used to submit and later refresh the module
        /// configuration; null until initialization gets that far.
        /// </summary>
        private ISwgModule2 _swgModule2;

        /// <summary>
        /// Working directory of the module; created during initialization if absent, and also holds
        /// the certificate storage file.
        /// </summary>
        private string _tempDirectory;

        private string _deviceId;

        /// <summary>
        /// Tenant last seen by SetEnabledAsync; starts empty so the first tenant is stored without
        /// a refresh.
        /// </summary>
        private string _tenantId;

        private RouteManager _localRouteManager;

        /// <summary>
        /// SWG lifecycle: Uninitialized until an engine is built and initialized, Initialized when
        /// ready or stopped, Running after a successful start.
        /// </summary>
        private LifecycleState _swgState;

        /// <summary>
        /// Split tunneling lifecycle, moved by the split tunneling methods below in the same three
        /// steps.
        /// </summary>
        private LifecycleState _splitTunnelingState;

        private SwgCallbackReporter _callbackReporter;

        private readonly SdpSessionManager _sessionManager;

        private readonly CacheService _cacheService;

        private readonly IRouteManager _routeManager;

        private readonly SdpChannel _sdpChannel;

        /// <summary>
        /// Records whether malware protection is enabled; EnsureMalwareMonitor reads it to decide
        /// whether a retry loop is needed.
        /// </summary>
        private FeatureStatus _featureStatus;

        /// <summary>
        /// Cancels the current malware retry loop; replaced each time a new loop starts.
        /// </summary>
        private CancellationTokenSource _malwareMonitorCancellation;

        /// <summary>
        /// Completed when the retry loop exits, so StopMalwareMonitorAsync can wait for it.
        /// </summary>
        private TaskCompletionSource _malwareMonitorCompletion;

        private bool _isMalwareMonitorRunning;

        private readonly IEventSink _eventSink;

        private List<IPAddress> _ipAddresses;

        /// <summary>
        /// Local engine settings; after the constructor it may be null if the file could not be
        /// loaded.
        /// </summary>
        private SecurityEngineConfig _engineConfig;

        /// <summary>
        /// Engine type chosen once from the first policy or by default, and kept afterwards.
        /// </summary>
        private SecurityEngineType? _securityEngineType;

        private MalwareProtectionManager _malwareProtection;

        /// <summary>
        /// The single security engine; once created it is reused across stop and start and never
        /// replaced.
        /// </summary>
        private EngineBase _securityEngine;

        private SplitTunnelingController _splitTunneling;

        /// <summary>
        /// Multicast list of notification handlers, changed only through the compare-and-swap loops
        /// below.
        /// </summary>
        private UserNotificationHandler _userNotification;

        public delegate void UserNotificationHandler(UserNotification args);

        /// <summary>
        /// Adds a handler without a lock. If another thread changes the list between the read and
        /// the CompareExchange, the exchange returns the newer list, the loop combines again on it,
        /// and no concurrent add or remove is lost.
        /// </summary>
        public void AddNotificationHandler(UserNotificationHandler handler)
        {
            UserNotificationHandler current = _userNotification;
            UserNotificationHandler previous;
            do
            {
                previous = current;
                UserNotificationHandler combined = (UserNotificationHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref _userNotification, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Removes a handler with the same compare-and-swap retry as AddNotificationHandler;
        /// removing a handler that is not in the list leaves it unchanged.
        /// </summary>
        public void RemoveNotificationHandler(UserNotificationHandler handler)
        {
            UserNotificationHandler current = _userNotification;
            UserNotificationHandler previous;
            do
            {
                previous = current;
                UserNotificationHandler remaining = (UserNotificationHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref _userNotification, remaining, previous);
            }
            while (current != previous);
        }

        public LifecycleState GetSwgState()
        {
            return _swgState;
        }

        /// <summary>
        /// Sets up the locks and defaults, loads the local engine settings, logs them as JSON, and
        /// starts native module initialization on the thread pool. The constructor returns before
        /// the module is ready; callers wait on _initializationCompletion.
        /// </summary>
        public SwgManager(SdpSessionManager sessionManager, SdpChannel sdpChannel, CacheService cacheService, IRouteManager routeManager, IEventSink eventSink)
        {
            _initializationCompletion = new TaskCompletionSource();
            _swgLock = new SemaphoreSlim(1);
            _splitTunnelingLock = new SemaphoreSlim(1);
            _enableLock = new object();
            _enableCancellation = new CancellationTokenSource();
            _tempDirectory = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), "temp");
            _tenantId = string.Empty;
            _localRouteManager = new RouteManager();
            _featureStatus = new FeatureStatus();
            _ipAddresses = new List<IPAddress>();
            _engineConfig = new SecurityEngineConfig();
            _sessionManager = sessionManager;
            _sdpChannel = sdpChannel;
            // A null session manager leaves the device id null, which then goes into the module
            // configuration.
            _deviceId = sessionManager?.GetDeviceId();
            _cacheService = cacheService;
            _routeManager = routeManager;
            _eventSink = eventSink;
            // Replaces the default settings object with what the file holds; a failed load yields
            // null, and CreateFireflyEngine checks for that.
            _engineConfig = LoadEngineConfig(EngineConfigFilePath);
            try
            {
                // Serialization failure only loses the log line, so it is caught and logged as a
                // warning.
                string contents = JsonConvert.SerializeObject(_engineConfig, Formatting.Indented);
                Log.Info("SWG: Local security engine configuration: " + contents);
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "SWG: Failed to serialize local security engine configuration");
            }
            // InitializeSwgModule is async void, so the task Task.Run returns ends at its first
            // await; completion and failure are reported only through _initializationCompletion.
            Task.Run(delegate
            {
                InitializeSwgModule();
            });
        }

        /// <summary>
        /// Fire-and-forget entry point. Each call cancels the previous call's token and starts a
        /// new SetEnabledAsync without awaiting it, so rapid toggles leave only the latest request
        /// waiting for _swgLock; a request already holding the lock runs to the end.
        /// </summary>
        public void RequestSetEnabled(bool enable, string userId, string tenantId)
        {
            lock (_enableLock)
            {
                try
                {
                    // Cancel may throw if the source is already disposed; that is ignored because
                    // a fresh source is created next anyway.
                    _enableCancellation.Cancel();
                }
                catch
                {
                }
                _enableCancellation = new CancellationTokenSource();
                SetEnabledAsync(enable, userId, tenantId, _enableCancellation.Token);
            }
        }

        /// <summary>
        /// Returns the stored settings, or null after logging when the file cannot be read or
        /// parsed.
        /// </summary>
        private static SecurityEngineConfig LoadEngineConfig(string path)
        {
            try
            {
                return FileStorage<SecurityEngineConfig>.ForFile(path).Load();
            }
            catch (Exception ex)
            {
                Log.Info(ex, "Failed to load local security engine configuration");
                return null;
            }
        }

        /// <summary>
        /// Keeps the current tenant and refreshes the module configuration only on a real change.
        /// For example "" then "A" just stores "A"; "A" then "B" stores "B" and starts a refresh
        /// that is not awaited.
        /// </summary>
        private void UpdateTenant(string tenantId)
        {
            if (_tenantId.IsNullOrEmpty())
            {
                _tenantId = tenantId;
            }
            else if (tenantId != _tenantId)
            {
                _tenantId = tenantId;
                RefreshModuleConfiguration();
            }
        }

        /// <summary>
        /// Waits for module initialization, then for _swgLock (cancellable by ct), and maps state
        /// and flag to an action: not running plus enable starts, running plus enable refreshes
        /// rules, running plus disable stops. A disable while not running is only logged, and other
        /// states do nothing.
        /// </summary>
        public async Task SetEnabledAsync(bool enable, string userId, string tenantId, CancellationToken ct)
        {
            await _initializationCompletion.Task;
            await _swgLock.WaitAsync(ct);
            try
            {
                UpdateTenant(tenantId);
                switch (_swgState)
                {
                    case LifecycleState.Uninitialized:
                    case LifecycleState.Initialized:
                        if (enable)
                        {
                            // Awaited while _swgLock is held, so the start or refresh finishes
                            // before the next request can begin.
                            await StartOrRefreshSwgAsync(userId, tenantId);
                        }
                        else
                        {
                            Log.Warn($"SWG: Cannot disable SWG because of unexpected state: {_swgState}");
                        }
                        break;
                    case LifecycleState.Running:
                        if (enable)
                        {
                            Log.Info($"SWG: Refreshing SWG rules because of state={_swgState}");
                            await StartOrRefreshSwgAsync(userId, tenantId);
                            break;
                        }
                        Log.Info($"SWG: Stopping SWG because of state={_swgState}, enableFlag = {enable}");
                        await StopSwgAsync();
                        break;
                }
            }
            finally
            {
                _swgLock.Release();
            }
        }

        /// <summary>
        /// Moves SWG from Uninitialized to Initialized only when the engine is set up and its
        /// Initialize returns true. A failure at any step is logged and leaves the state
        /// Uninitialized, so the next enable tries again.
        /// </summary>
        private void InitializeSwg(string policy)
        {
            if (_swgState != LifecycleState.Uninitialized)
            {
                Log.Error("Cannot initialize SWG. Unexpected state.");
            }
            else if (!SetupSecurityEngine(policy))
            {
                Log.Error("SWG: Failed to setup security engine");
            }
            else if (_securityEngine?.Initialize() != true)
            {
                Log.Error("Security engine initialization failed.");
            }
            else
            {
                // Malware protection failure is only logged here and does not stop SWG from
                // becoming Initialized.
                InitializeMalwareProtection();
                _swgState = LifecycleState.Initialized;
            }
        }

        /// <summary>
        /// Calls to these Conditional methods are kept only while EVBEZO_MALWARE_PROTECTION is
        /// defined, as it is at the top of this file.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void InitializeMalwareProtection()
        {
            if (_malwareProtection?.InitializeProtection() != true)
            {
                Log.Error("Malware protection initialization failed");
            }
        }

        /// <summary>
        /// Builds the EVBEZO engine, sharing the module, event sink, cache, session manager and
        /// route manager with it.
        /// </summary>
        private EngineBase CreateSwgEngine()
        {
            Log.Info("SWG: Creating EVBEZO security engine");
            return new SwgSecurityEngine(_swgModule, _eventSink, _cacheService, _sessionManager, _routeManager);
        }

        /// <summary>
        /// Builds the Firefly engine with a protection profile from the local settings. When the
        /// settings or the level are missing, level -1 is passed and the profile is null; when the
        /// settings object itself is null, the profile stays an empty string.
        /// </summary>
        private EngineBase CreateFireflyEngine()
        {
            Log.Info("SWG: Creating Firefly security engine");
            string text = string.Empty;
            if (_engineConfig != null)
            {
                int? obj = _engineConfig?.FireflySettings?.ProtectionLevel;
                text = GetProtectionProfile(obj.HasValue ? obj.GetValueOrDefault() : (-1));
            }
            return new FireflySecurityEngine(_swgModule, _eventSink, text, _routeManager);
        }

        private void OnFireflyEngineCreated()
        {
        }

        /// <summary>
        /// Creates the engine only when none exists and the type is Swg or Firefly. Returns false
        /// for a null or other type and for an exception from an engine constructor, leaving
        /// _securityEngine null.
        /// </summary>
        private bool CreateSecurityEngine(SecurityEngineType? securityEngineType)
        {
            if (_securityEngine != null)
            {
                Log.Error($"SWG: Security Engine instance is already present. Cannot create a new instance of type {securityEngineType}");
                return false;
            }
            try
            {
                if (securityEngineType.HasValue)
                {
                    switch (securityEngineType)
                    {
                        case SecurityEngineType.Swg:
                            _securityEngine = CreateSwgEngine();
                            return true;
                        case SecurityEngineType.Firefly:
                            _securityEngine = CreateFireflyEngine();
                            OnFireflyEngineCreated();
                            return true;
                    }
                }
                Log.Error($"SWG: Unsupported security engine type: {_securityEngineType}");
            }
            catch (Exception exception)
            {
                Log.Error(exception, "SWG: Unexpected exception inside security engine constructor");
            }
            return false;
        }

        /// <summary>
        /// Returns true at once when an engine already exists, without reading the policy again. A
        /// failure while choosing the type is logged but does not stop creation, since a type may
        /// already be set from before.
        /// </summary>
        private bool SetupSecurityEngine(string policy)
        {
            if (_securityEngine != null)
            {
                Log.Info($"Security engine is already configured as {_securityEngineType}");
                return true;
            }
            try
            {
                DetermineSecurityEngineType(policy);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "SWG: Failed to setup security engine");
            }
            try
            {
                return CreateSecurityEngine(_securityEngineType);
            }
            catch (Exception exception2)
            {
                Log.Error(exception2, "SWG: exception in internalCreateSecurityEngine");
            }
            return false;
        }

        /// <summary>
        /// Decides the engine type only once. FireflyEnabled true picks Firefly and false picks
        /// Swg; a missing flag, a null settings part or unparsable JSON all end in the Firefly
        /// default below.
        /// </summary>
        private void DetermineSecurityEngineType(string policy)
        {
            if (_securityEngineType.HasValue)
            {
                return;
            }
            try
            {
                SwgPolicy swgPolicy = JsonConvert.DeserializeObject<SwgPolicy>(policy);
                if (swgPolicy.Settings.FireflyEnabled.HasValue)
                {
                    bool value = swgPolicy.Settings.FireflyEnabled.Value;
                    _securityEngineType = value ? SecurityEngineType.Firefly : SecurityEngineType.Swg;
                    Log.Info($"SWG: Security engine type defined by remote config: {_securityEngineType}");
                    return;
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "SWG: Failed to parse Firefly enabled flag from policy. Exception: " + exception.Message);
            }
            _securityEngineType = SecurityEngineType.Firefly;
            Log.Info($"SWG: Security engine type defined by default: {_securityEngineType}");
        }

        /// <summary>
        /// Maps a protection level to a profile: 0 is Minimum up to 4 Maximum. Any other value,
        /// such as the -1 used for a missing level, returns null.
        /// </summary>
        private static string GetProtectionProfile(int level)
        {
            string result = default(string);
            switch (level)
            {
                case 4:
                    result = ProtectionProfiles.Maximum;
                    break;
                case 3:
                    result = ProtectionProfiles.High;
                    break;
                case 2:
                    result = ProtectionProfiles.Medium;
                    break;
                case 1:
                    result = ProtectionProfiles.Low;
                    break;
                case 0:
                    result = ProtectionProfiles.Minimum;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Starts the engine only from Initialized. An exception from Start counts as a failed
        /// start. On success the network helper is set up and activated, malware protection is
        /// started and the state becomes Running; on failure the state stays Initialized so a later
        /// enable retries.
        /// </summary>
        private void StartSwgEngine(string userId, string tenantId, string policy)
        {
            if (_swgState != LifecycleState.Initialized)
            {
                Log.Warn("Inappropriate state. Cannot start SWG.");
                return;
            }
            Log.Info("SWG: state is Initialized, proceeding with startup...");
            if (_securityEngine == null)
            {
                Log.Error("SWG: _securityEngine is null, cannot start");
                return;
            }
            bool flag = false;
            try
            {
                flag = _securityEngine.Start(userId, tenantId, policy);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "SWG: Failed to start " + (_securityEngine?.GetName() ?? "null") + " security engine");
            }
            Log.Info($"SWG: {_securityEngine.GetName()}: start returned {flag}");
            if (!flag)
            {
                Log.Error("SWG: Failed to start " + _securityEngine.GetName() + " security engine. Aborting.");
                return;
            }
            NetworkHelper.Setup();
            NetworkHelper.Activate();
            StartMalwareProtection();
            _swgState = LifecycleState.Running;
        }

        /// <summary>
        /// Turns on malware protection once and stores the result in _featureStatus; a false result
        /// leaves it off, and EnsureMalwareMonitor then starts the retry loop.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void StartMalwareProtection()
        {
            if (_malwareProtection == null)
            {
                Log.Error("SWG: _malwareProtection is null, cannot start");
                return;
            }
            bool result = _malwareProtection.EnableProtection();
            Log.Info($"SWG: _malwareProtection.start returned {result}");
            _featureStatus.SetStatus(SwgFeature.MalwareProtection, result);
        }

        /// <summary>
        /// Retries enabling malware protection, first at once and then every two minutes, until it
        /// succeeds or the token is cancelled. The running flag and completion source are set at
        /// entry and cleared at exit, so StopMalwareMonitorAsync can cancel the loop and wait for
        /// it.
        /// </summary>
        private async Task MonitorMalwareProtectionAsync(CancellationToken cancellationToken)
        {
            Log.Info("SWG: start StartMPAsync retry");
            _isMalwareMonitorRunning = true;
            _malwareMonitorCompletion = new TaskCompletionSource();
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_malwareProtection.EnableProtection())
                {
                    _featureStatus.SetStatus(SwgFeature.MalwareProtection, true);
                    Log.Info("SWG: start MP succeeded!!");
                    break;
                }
                try
                {
                    // Cancellation during the delay throws TaskCanceledException and ends the
                    // loop; cancellation between tries is caught by the while condition.
                    await Task.Delay(RetryDelayMs, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    Log.Info("SWG: StartMPAsync canceled.");
                    break;
                }
            }
            _isMalwareMonitorRunning = false;
            _malwareMonitorCompletion.SetResult();
            Log.Info("SWG: stop MonitorMPAsync");
        }

        /// <summary>
        /// Cancels a running retry loop and waits for it to signal its exit; does nothing when no
        /// loop is running. Errors from cancel or wait are logged so the stop still continues.
        /// </summary>
        private async Task StopMalwareMonitorAsync()
        {
            if (!_isMalwareMonitorRunning)
            {
                return;
            }
            try
            {
                _malwareMonitorCancellation.Cancel();
            }
            catch (Exception ex)
            {
                Log.Error("SWG: failed to cancel token." + ex.Message);
            }
            try
            {
                await _malwareMonitorCompletion.Task;
            }
            catch (Exception ex)
            {
                Log.Error("SWG:exception occurred: " + ex.Message);
            }
            _isMalwareMonitorRunning = false;
        }

        /// <summary>
        /// Offline mode always uses the cached policy. Online, tokens are refreshed and the rules
        /// are fetched for the user and tenant; a null reply or any exception falls back to the
        /// cache.
        /// </summary>
        private string GetPolicy(string userId, string tenantId)
        {
            if (_sessionManager.IsOfflineMode())
            {
                return _cacheService.GetSwgPolicyFromCache();
            }
            try
            {
                _sessionManager.CheckAndRefreshTokensIfExpired();
                string accessToken = _sessionManager.SdpSession?.AccessToken;
                string swgRules = WebApi.NewSmbWebApiClient().GetSwgRules(accessToken, userId, tenantId);
                if (swgRules != null)
                {
                    return swgRules;
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "SWG: Failed to retrieve policy from remote endpoint, will use local one (if any)");
            }
            return _cacheService.GetSwgPolicyFromCache();
        }

        /// <summary>
        /// Passes a new policy to the engine only while Running; in any other state, or without an
        /// engine, it only logs.
        /// </summary>
        private void RefreshSwg(string userId, string tenantId, string policy)
        {
            if (_swgState != LifecycleState.Running)
            {
                Log.Error($"SWG: Cannot refresh SWG due to invalid state. Expected {LifecycleState.Running}, Received {_swgState}");
            }
            else if (_securityEngine == null)
            {
                Log.Error("SWG: _securityEngine is null, cannot refresh policy");
            }
            else
            {
                _securityEngine.Refresh(userId, tenantId, policy);
            }
        }

        /// <summary>
        /// Runs on the thread pool. It fetches the policy, initializes first if still
        /// Uninitialized, and then reads the state again: Initialized starts the engine and, if
        /// malware protection stayed off, its retry loop; Running refreshes the policy. A failed
        /// initialization leaves Uninitialized and lands in the warning branch.
        /// </summary>
        private Task StartOrRefreshSwgAsync(string userId, string tenantId)
        {
            return Task.Run(async delegate
            {
                await _initializationCompletion.Task;
                string policy = GetPolicy(userId, tenantId);
                Log.Info($"SWG: StartSWG: state: {_swgState}");
                if (_swgState == LifecycleState.Uninitialized)
                {
                    Log.Info("SWG: calling internalInitializeSWG");
                    InitializeSwg(policy);
                }
                switch (_swgState)
                {
                    default:
                        Log.Warn($"Cannot start or refresh SWG due to inappropriate state ({_swgState}). Expected either Running or Initialized");
                        break;
                    case LifecycleState.Initialized:
                        Log.Info("SWG: going to start SWG features");
                        StartSwgEngine(userId, tenantId, policy);
                        EnsureMalwareMonitor();
                        break;
                    case LifecycleState.Running:
                        Log.Info("SWG: going to refresh SWG features");
                        RefreshSwg(userId, tenantId, policy);
                        break;
                }
            });
        }

        /// <summary>
        /// Starts a retry loop only when malware protection is off and no loop is already running,
        /// so repeated starts never stack loops.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void EnsureMalwareMonitor()
        {
            if (!_featureStatus.IsEnabled(SwgFeature.MalwareProtection) && !_isMalwareMonitorRunning)
            {
                _malwareMonitorCancellation = new CancellationTokenSource();
                _ = _malwareMonitorCancellation.Token;
                Task.Run(() => MonitorMalwareProtectionAsync(_malwareMonitorCancellation.Token));
            }
        }

        /// <summary>
        /// Stops the retry loop before stopping protection, so the loop cannot enable it again
        /// afterward. Being async void, it hands control back to its caller at the first real wait,
        /// and stop then runs later.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private async void StopMalwareProtection()
        {
            await StopMalwareMonitorAsync();
            _malwareProtection?.stop();
        }

        /// <summary>
        /// Tears down networking, malware protection and the engine, then drops Running back to
        /// Initialized. The engine object and type are kept, so a later enable restarts the same
        /// engine without building a new one; Uninitialized stays as it is.
        /// </summary>
        private Task StopSwgAsync()
        {
            return Task.Run(async delegate
            {
                await _initializationCompletion.Task;
                Log.Info($"SWG: StopSWG. state: {_swgState}");
                NetworkHelper.Cleanup();
                NetworkHelper.Deactivate();
                StopMalwareProtection();
                _securityEngine?.stop();
                if (_swgState != LifecycleState.Uninitialized)
                {
                    _swgState = LifecycleState.Initialized;
                }
            });
        }

        /// <summary>
        /// After initialization, starts malware protection and activates the engine; either may
        /// still be null, and then that step is skipped.
        /// </summary>
        private Task ActivateEnginesAsync()
        {
            return Task.Run(async delegate
            {
                await _initializationCompletion.Task;
                _malwareProtection?.StartProtection();
                _securityEngine?.Activate();
            });
        }

        /// <summary>
        /// Only from Uninitialized: a controller Initialize that returns true moves the state to
        /// Initialized and sets up the network helper. A null controller or a false result leaves
        /// it Uninitialized.
        /// </summary>
        private void InitializeSplitTunneling()
        {
            if (_splitTunnelingState != LifecycleState.Uninitialized)
            {
                Log.Error("Cannot initialize SplitTunneling due to invalid state");
            }
            else if (_splitTunneling?.Initialize() ?? false)
            {
                _splitTunnelingState = LifecycleState.Initialized;
                NetworkHelper.Setup();
            }
        }

        /// <summary>
        /// Refreshes a running split tunnel. Settings go as indented JSON, gateways as text, and a
        /// negative interface index as null, so -1 passes null while 12 passes "12". A null
        /// controller counts as false.
        /// </summary>
        private bool RefreshSplitTunneling(IPAddress physicalGateway, IPAddress vpnGateway, int physicalInterfaceIndex, int vpnInterfaceIndex, SplitTunnelingSettings settings)
        {
            if (_splitTunnelingState != LifecycleState.Running)
            {
                Log.Error($"SWG: Cannot refresh split tunneling. Unexpected state. Expected: {LifecycleState.Running}, Received: {_splitTunnelingState}");
                return false;
            }
            bool? flag = _splitTunneling?.Refresh(JsonConvert.SerializeObject(settings, Formatting.Indented), physicalGateway.ToString(), vpnGateway.ToString(), (physicalInterfaceIndex >= 0) ? physicalInterfaceIndex.ToString() : null, (vpnInterfaceIndex >= 0) ? vpnInterfaceIndex.ToString() : null);
            bool flag2 = flag == true;
            Log.Info($"SWG: ST: Refresh result: {flag2}");
            return flag2;
        }

        /// <summary>
        /// Starts split tunneling from Initialized with the same argument conversion as
        /// RefreshSplitTunneling; only a true result moves the state to Running.
        /// </summary>
        private bool StartSplitTunnelingCore(IPAddress physicalGateway, IPAddress vpnGateway, int physicalInterfaceIndex, int vpnInterfaceIndex, SplitTunnelingSettings settings)
        {
            if (_splitTunnelingState != LifecycleState.Initialized)
            {
                Log.Error($"SWG: Cannot start split tunneling. Unexpected state. Expected: {LifecycleState.Initialized}, Received: {_splitTunnelingState}");
                return false;
            }
            if (_splitTunneling == null)
            {
                Log.Error("SWG: _splitTunneling is null, cannot start.");
                return false;
            }
            bool flag = _splitTunneling.Start(JsonConvert.SerializeObject(settings, Formatting.Indented), physicalGateway.ToString(), vpnGateway.ToString(), (physicalInterfaceIndex >= 0) ? physicalInterfaceIndex.ToString() : null, (vpnInterfaceIndex >= 0) ? vpnInterfaceIndex.ToString() : null);
            Log.Info($"SWG: ST: Start result: {flag}");
            if (flag)
            {
                _splitTunnelingState = LifecycleState.Running;
            }
            return flag;
        }

        /// <summary>
        /// Stops a running split tunnel; only a true result returns the state to Initialized,
        /// otherwise it stays Running.
        /// </summary>
        private void StopSplitTunnelingCore()
        {
            if (_splitTunnelingState != LifecycleState.Running)
            {
                Log.Error($"SWG: Cannot stop split tunneling. Unexpected state. Expected: {LifecycleState.Running}, Received: {_splitTunnelingState}");
                return;
            }
            if (_splitTunneling == null)
            {
                Log.Error("SWG: ST: _splitTunneling is null, cannot stop");
                return;
            }
            bool flag = _splitTunneling.stop();
            Log.Info($"SWG: ST: Stop result: {flag}");
            if (flag)
            {
                _splitTunnelingState = LifecycleState.Initialized;
            }
        }

        /// <summary>
        /// Rejects null settings before waiting on anything. Under _splitTunnelingLock it
        /// initializes if still needed, then starts when Initialized or refreshes when Running. If
        /// initialization keeps failing the state stays Uninitialized and false is returned.
        /// </summary>
        public async Task<bool> StartSplitTunnelingAsync(IPAddress physicalGateway, IPAddress vpnGateway, int physicalInterfaceIndex, int vpnInterfaceIndex, SplitTunnelingSettings settings)
        {
            if (settings == null)
            {
                Log.Error("SWG: ST: SplitTunneling settings parameter is null");
                return false;
            }
            bool success = false;
            await _initializationCompletion.Task;
            await _splitTunnelingLock.WaitAsync();
            try
            {
                if (_splitTunnelingState == LifecycleState.Uninitialized)
                {
                    Log.Warn("InternalInitializeSplitTunneling was triggered from StartSplitTunneling!");
                    InitializeSplitTunneling();
                }
                switch (_splitTunnelingState)
                {
                    case LifecycleState.Initialized:
                        success = StartSplitTunnelingCore(physicalGateway, vpnGateway, physicalInterfaceIndex, vpnInterfaceIndex, settings);
                        break;
                    case LifecycleState.Running:
                        success = RefreshSplitTunneling(physicalGateway, vpnGateway, physicalInterfaceIndex, vpnInterfaceIndex, settings);
                        break;
                }
                return success;
            }
            finally
            {
                _splitTunnelingLock.Release();
            }
        }

        /// <summary>
        /// Waits for module initialization, then stops split tunneling under its lock; a tunnel
        /// that is not running is only logged.
        /// </summary>
        public async Task StopSplitTunnelingAsync()
        {
            await _initializationCompletion.Task;
            await _splitTunnelingLock.WaitAsync();
            try
            {
                StopSplitTunnelingCore();
            }
            finally
            {
                _splitTunnelingLock.Release();
            }
        }

        /// <summary>
        /// Builds the module configuration from the temp directory and device id. Both the first
        /// submit and each tenant-driven refresh call this.
        /// </summary>
        private SwgModuleConfig CreateModuleConfig()
        {
            string certificateStoragePath = Path.Combine(_tempDirectory, "swg_cert_storage.dat");
            return new SwgModuleConfig
            {
                ModuleSettings = new SwgModuleSettings
                {
                    CertificateName = DorlaTorProcess.ProductName + " Secure Web Gateway",
                    DriverName = DorlaTorProcess.ProductName + "netfilter2",
                    WorkingDirectory = _tempDirectory,
                    Mode = 0,
                    CertificateStoragePath = certificateStoragePath,
                    DeviceId = _deviceId,
                    TenantId = "00000000-0000-0000-0000-000000000000"
                }
            };
        }

        /// <summary>
        /// Sends a fresh configuration to the module and waits for the result; async void, so
        /// callers never wait, and every failure is only logged. A failing HRESULT is turned into a
        /// COMException so it lands in the same handler as thrown COM errors.
        /// </summary>
        private async void RefreshModuleConfiguration()
        {
            if (_swgModule2 == null)
            {
                Log.Warn("SwgModule2 is absent, cannot refresh module configuration");
                return;
            }
            SwgModuleConfig config = CreateModuleConfig();
            ComOutput output = new ComOutput();
            try
            {
                nint handle = 0;
                _swgModule2.UpdateConfiguration(JsonConvert.SerializeObject(config, Formatting.Indented), output, ref handle);
                int num = await output.WaitForResultAsync();
                if (!num.SUCCEEDED())
                {
                    throw new COMException("Failed to refresh configuration of swg module", num);
                }
            }
            catch (COMException ex)
            {
                Log.Error(ex, $"Failed to refresh configuration. hResult = {ex.ErrorCode}");
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Failed to refresh configuration. Unknown exception.");
            }
        }

        /// <summary>
        /// Ordered start-up of the native module: load the library, hook up logging, get the module
        /// and its ISwgModule2 interface, make sure the working directory exists, then submit the
        /// configuration. Only after the module confirms do malware protection and split tunneling
        /// get built on it. On a failure before the configuration is submitted,
        /// _initializationCompletion never completes; a later failure faults it.
        /// </summary>
        private async void InitializeSwgModule()
        {
            Log.Info("SWG: starting initialization");
            int num = SwgNativeMethods.InitializeLibrary();
            if (!num.SUCCEEDED())
            {
                throw new COMException($"Swg_InitializeLibrary failed. hResult = {num}", num);
            }
            // The reporter forwards module notifications to OnUserNotification and is then
            // registered as the native debug log sink through its ReporterBase COM interface.
            _callbackReporter = new SwgCallbackReporter(_eventSink);
            _callbackReporter.AddNotificationHandler(new SwgEventReporter.NotificationHandler(OnUserNotification));
            num = SwgNativeMethods.RegisterDebugLogCallback(Marshal.GetComInterfaceForObject(_callbackReporter, typeof(ReporterBase)));
            if (!num.SUCCEEDED())
            {
                // A failed log registration is non-fatal; start-up continues without native debug
                // logs.
                Log.Warn($"Failed to register debug log callback. hResult = {num}");
            }
            num = SwgNativeMethods.GetModule(ref _swgModule);
            if (!num.SUCCEEDED())
            {
                throw new COMException("Swg_GetModule failed", num);
            }
            try
            {
                _swgModule2 = _swgModule.QueryInterface<ISwgModule2>();
            }
            catch (COMException ex)
            {
                Log.Warn(ex, "Failed to retrieve ISwgModule2");
                // Without ISwgModule2 the configuration cannot be submitted, so the failure is
                // rethrown.
                throw;
            }
            if (!Directory.Exists(_tempDirectory))
            {
                // The configuration names this directory as working directory and certificate
                // path, so it has to exist before the submit.
                Directory.CreateDirectory(_tempDirectory);
            }
            SwgModuleConfig config = CreateModuleConfig();
            ComOutput output = new ComOutput();
            try
            {
                nint handle = 0;
                _swgModule2.SubmitRequest(JsonConvert.SerializeObject(config, Formatting.Indented), _callbackReporter, output, ref handle);
                num = await output.WaitForResultAsync();
                if (!num.SUCCEEDED())
                {
                    throw new COMException("Failed to initialize swg module", num);
                }
                // Malware protection and split tunneling are built only after the module accepts
                // the configuration, and before the completion is set, so every awaiting caller
                // finds them ready.
                _malwareProtection = new MalwareProtectionManager(_swgModule, _routeManager);
                _splitTunneling = new SplitTunnelingController(_swgModule);
                InitializeSplitTunneling();
                _initializationCompletion.SetResult();
            }
            catch (COMException ex)
            {
                // COM failures are reported and passed to everyone awaiting the initialization
                // signal.
                _eventSink.Send(ReportingEvent.BuildEvent("Traffic", "traffic|swg|init_failed").WithException(ex, "onSWGServiceErrorAppear"));
                _initializationCompletion.TrySetException(ex);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Failed to initialize SWG module. Unknown exception.");
                _eventSink.Send(ReportingEvent.BuildEvent("Traffic", "traffic|swg|init_failed").WithException(exception, "onSWGServiceErrorAppear"));
                _initializationCompletion.TrySetException(exception);
            }
        }

        /// <summary>
        /// Calls every registered handler with the notification, if any are registered.
        /// </summary>
        private void RaiseUserNotification(UserNotification args)
        {
            if (_userNotification != null)
            {
                _userNotification(args);
            }
        }

        /// <summary>
        /// Forwards module notifications to the handlers, dropping null notifications.
        /// </summary>
        private void OnUserNotification(UserNotification args)
        {
            if (args != null && _userNotification != null)
            {
                _userNotification(args);
            }
        }

        /// <summary>
        /// Stops SWG while holding _swgLock, releases it, then stops split tunneling under its own
        /// lock. The SWG stop runs while the lock is held and ends in Initialized.
        /// </summary>
        public async Task StopAllAsync()
        {
            _swgLock.Wait();
            try
            {
                await StopSwgAsync();
            }
            finally
            {
                _swgLock.Release();
            }
            await StopSplitTunnelingAsync();
        }

        /// <summary>
        /// Shuts the split tunneling controller down and cleans up networking whenever it was ever
        /// initialized. It takes no lock and does not change _splitTunnelingState.
        /// </summary>
        internal void FinalizeSplitTunneling()
        {
            if (_splitTunnelingState != LifecycleState.Uninitialized)
            {
                Log.Info("SWG: performing split tunneling finalize");
                _splitTunneling.Shutdown();
                NetworkHelper.Cleanup();
            }
        }
    }
}
