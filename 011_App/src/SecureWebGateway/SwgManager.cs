/*
 * Coordinates the secure web gateway. The constructor starts native module setup on a background
 * task, and that setup completes or faults _initializationCompleted; the public entry points wait
 * on it before they act. Policy requests go from ApplyPolicy or StartSwgAsync, under _swgLock, to
 * StartOrRefreshSwgAsync. That method picks a policy (the one supplied, a remote one or a cached
 * one), resolves and creates a security engine on first use, and moves _swgState from None to
 * Initialized to Running. Split tunneling has its own state in _splitTunnelingState, guarded by
 * _splitTunnelingLock. A stop drops the gateway back to Initialized and keeps its engine, and
 * notifications reach handlers through a delegate chain that is updated without locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DeviceService;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOnCache;
using DorlaTor.Core.WebApiInterface;

namespace SecureWebGateway
{
    /// <summary>
    /// Two fields use the SwgState values: _swgState tracks the security engine and
    /// _splitTunnelingState tracks split tunneling. Each moves through None, Initialized and
    /// Running on its own, and each has its own semaphore in the public entry points.
    /// </summary>
    public class SwgManager
    {
        /// <summary>
        /// Signature of the callbacks combined into _userNotificationHandler; they receive the
        /// notifications forwarded by OnUserNotification or RaiseUserNotification.
        /// </summary>
        public delegate void UserNotificationHandler(UserNotification args);
        
        /// <summary>
        /// Completed only at the end of a successful module initialization. Every public entry
        /// point awaits it, so if native setup fails, the task is faulted and those calls throw.
        /// </summary>
        private TaskCompletionSource _initializationCompleted = new TaskCompletionSource();
        /// <summary>
        /// Has an initial count of 1, so it acts as an async mutex: StartSwgAsync and StopSwgAsync
        /// hold it while they change _swgState, so their transitions do not interleave.
        /// </summary>
        private readonly SemaphoreSlim _swgLock = new SemaphoreSlim(1);
        /// <summary>
        /// Async mutex held by StartSplitTunnelingAsync and StopSplitTunnelingAsync, kept separate
        /// from _swgLock so that split tunneling calls never wait on a gateway start or stop.
        /// </summary>
        private readonly SemaphoreSlim _splitTunnelingLock = new SemaphoreSlim(1);
        /// <summary>
        /// Guards the cancel-and-replace of _policyCts in ApplyPolicy, so two concurrent calls
        /// cannot both cancel the same source and then overwrite each other's replacement.
        /// </summary>
        private readonly object _policyLock = new object();

        /// <summary>
        /// Token source of the most recent ApplyPolicy call; cancelling it makes an earlier call
        /// that is still waiting on _swgLock give up instead of applying an outdated policy.
        /// </summary>
        private CancellationTokenSource _policyCts = new CancellationTokenSource();

        /// <summary>
        /// Obtained from SwgNativeApi.MH8XrCcFsO during InitializeModule and passed to every engine
        /// and wrapper constructor; null until that step succeeds.
        /// </summary>
        private ISwgModule _swgModule;
        /// <summary>
        /// Queried from _swgModule; used to initialize the module and to push refreshed cert
        /// storage configuration, and checked for null by RefreshModuleConfiguration.
        /// </summary>
        private ISwgModule2 _swgModule2;

        /// <summary>
        /// Working directory under the app data folder; InitializeModule creates it if it is
        /// missing, and the cert storage file lives inside it.
        /// </summary>
        private string _tempDirectory = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), "temp");

        /// <summary>
        /// Taken from the session manager and sent to native code in the cert storage config; it
        /// stays null when no session manager is supplied.
        /// </summary>
        private string _installationId;
        /// <summary>
        /// Starts empty, so the first tenant seen by UpdateTenantId is only recorded and does not
        /// trigger a module refresh.
        /// </summary>
        private string _tenantId = string.Empty;
        
        private static readonly Logger Log;

        private StatusTracker _statusTracker = new StatusTracker();
        /// <summary>
        /// None until InitializeSwg succeeds, Initialized while an engine exists but is not
        /// running, and Running after StartSecurityEngine succeeds.
        /// </summary>
        private SwgState _swgState;
        /// <summary>
        /// Moves from None to Initialized in InitializeSplitTunneling, to Running on a successful
        /// start, and back to Initialized on a successful stop.
        /// </summary>
        private SwgState _splitTunnelingState;
        
        /// <summary>
        /// Pause between malware protection start attempts; the static constructor sets it to
        /// 120000 ms, which is two minutes.
        /// </summary>
        private static readonly int MalwareRetryDelayMs;

        /// <summary>
        /// Stays referenced from this field for the manager's lifetime, because native code gets a
        /// COM interface pointer for it and it is also handed to WiF8QYAO2B5.
        /// </summary>
        private DebugLogCallbackHost _debugLogCallbackHost;
        private readonly DeviceSessionManager _sessionManager;
        private readonly CacheService _cacheService;
        private readonly IEngineHost _engineHost;
        private readonly SdpChannel _sdpChannel;
        /// <summary>
        /// Records whether malware protection started; StartMalwareProtectionRetry reads it to
        /// decide whether a retry loop is needed.
        /// </summary>
        private ProtectionStatusReporter _protectionStatusReporter = new ProtectionStatusReporter();

        /// <summary>
        /// Recreated each time a retry loop is launched, and read by RunMalwareRetry when the loop
        /// starts.
        /// </summary>
        private CancellationTokenSource _malwareRetryCts;
        /// <summary>
        /// Completed when the retry loop exits, so StopMalwareRetryAsync can wait for the loop to
        /// finish.
        /// </summary>
        private TaskCompletionSource _malwareRetryCompleted;
        private bool _malwareRetryRunning;

        private readonly ClientHost _clientHost;
        private List<IPAddress> _ipAddresses = new List<IPAddress>();

        /// <summary>
        /// Both set in the static constructor; the path points to swgSecurityEngineConfig.json in
        /// the app data directory.
        /// </summary>
        private static readonly string ConfigFileName;
        private static readonly string ConfigFilePath;

        /// <summary>
        /// The constructor replaces this default with the result of LoadLocalConfig, which is null
        /// when loading fails, so readers must allow for null.
        /// </summary>
        private LocalSecurityEngineConfig _localEngineConfig = new LocalSecurityEngineConfig();

        /// <summary>
        /// Null until ResolveSecurityEngineType runs; after that the value is kept and never
        /// resolved again.
        /// </summary>
        private SecurityEngineType? _securityEngineType;

        private MalwareProtection _malwareProtection;
        private ISecurityEngine _securityEngine;
        private SplitTunneling _splitTunneling;
        private UserNotificationHandler _userNotificationHandler;
        
        /// <summary>
        /// Adds a handler without a lock. It reads the current chain, builds a combined delegate
        /// and publishes it with CompareExchange only if no other thread changed the field in the
        /// meantime; if one did, it retries with the newer value. Delegates are immutable, so a
        /// thread invoking the old chain is unaffected.
        /// </summary>
        public void AddUserNotificationHandler(UserNotificationHandler handler)
        {
            UserNotificationHandler current = _userNotificationHandler;
            UserNotificationHandler original;
            do
            {
                original = current;
                // Combining with a null chain yields the handler itself, so the first registration
                // needs no special case.
                UserNotificationHandler combined = (UserNotificationHandler)Delegate.Combine(original, handler);
                // CompareExchange returns the value the field held before the call; a match with
                // original means the swap happened and the loop ends.
                current = Interlocked.CompareExchange(ref _userNotificationHandler, combined, original);
            } while (current != original);
        }

        /// <summary>
        /// Same lock-free pattern as AddUserNotificationHandler. Delegate.Remove drops the last
        /// occurrence of the handler, leaves the chain unchanged if the handler is absent, and
        /// yields null when the last handler is removed.
        /// </summary>
        public void RemoveUserNotificationHandler(UserNotificationHandler handler)
        {
            UserNotificationHandler current = _userNotificationHandler;
            UserNotificationHandler original;
            do
            {
                original = current;
                UserNotificationHandler remaining = (UserNotificationHandler)Delegate.Remove(original, handler);
                current = Interlocked.CompareExchange(ref _userNotificationHandler, remaining, original);
            } while (current != original);
        }

        /// <summary>
        /// Reads the field without taking _swgLock, so the result can be stale while a start or
        /// stop is in progress.
        /// </summary>
        public SwgState GetSwgState() 
            => _swgState;

        /// <summary>
        /// Stores the dependencies, loads and logs the optional local engine config, then starts
        /// native initialization on the thread pool without awaiting it. The constructor therefore
        /// returns before the module is ready, and callers are held back by
        /// _initializationCompleted instead.
        /// </summary>
        public SwgManager(
            DeviceSessionManager sessionManager, 
            SdpChannel sdpChannel, 
            CacheService cacheService, 
            IEngineHost engineHost,
            ClientHost clientHost)
        {
            this._sessionManager = sessionManager;
            this._sdpChannel = sdpChannel;
            // The null-conditional call gives a null installation ID instead of throwing when no
            // session manager is supplied.
            this._installationId = sessionManager?.InstallationId();
            this._cacheService = cacheService;
            this._engineHost = engineHost;
            this._clientHost = clientHost;

            _localEngineConfig = LoadLocalConfig(ConfigFilePath);

            // Serializing the config only for the log; a failure is logged as a warning and
            // construction continues. A null config serializes as the text "null".
            try
            {
                string configJson = JsonConvert.SerializeObject(_localEngineConfig, Newtonsoft.Json.Formatting.Indented);
                Log.Info($@"SWG: Local security engine configuration: {configJson}");
            }
            catch (Exception exc)
            {
                Log.Warn(exc, "SWG: Failed to serialize local security engine configuration");
            }

            // InitializeModule is async void, so its result is seen only through
            // _initializationCompleted and never through this task.
            Task.Run(RunInitialization);
        }

        /// <summary>
        /// Synchronous entry point that supersedes any earlier pending policy request. Example:
        /// call A is still waiting for _swgLock when call B arrives; B cancels A's token, so A's
        /// WaitAsync throws and only B applies its policy. If A already holds the lock, cancelling
        /// has no further effect, because the token is passed only to WaitAsync.
        /// </summary>
        public void ApplyPolicy(bool enable, string userId, string tenantId, string installationId, string policy = null)
        {
            lock (_policyLock)
            {
                try
                {
                    // Any exception from cancelling the old source, including one thrown by its
                    // registered callbacks, is ignored so the new request still starts.
                    _policyCts.Cancel();
                }
                catch { }

                _policyCts = new CancellationTokenSource();
                // The returned task is not awaited, so faults from StartSwgAsync, such as a failed
                // initialization or a cancelled wait, stay in that task.
                StartSwgAsync(enable, userId, tenantId, installationId, _policyCts.Token, policy);
            }
        }

        /// <summary>
        /// Any exception FileStorage throws while loading is logged at Info level and turned into
        /// null, so the local config is optional.
        /// </summary>
        private static LocalSecurityEngineConfig LoadLocalConfig(string filePath)
        {
            try
            {
                return FileStorage<LocalSecurityEngineConfig>
                    .ForFile(filePath)
                    .Load();
            }
            catch (Exception exc)
            {
                Log.Info(exc, "Failed to load local security engine configuration");
                return null;
            }
        }

        /// <summary>
        /// Example: "" then "t1" only stores t1; "t1" then "t2" stores t2 and calls
        /// RefreshModuleConfiguration without awaiting it; "t1" then "t1" does nothing.
        /// </summary>
        private void UpdateTenantId(string tenantId)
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
        /// Waits for module setup, which throws if setup faulted, and then for _swgLock. With None
        /// or Initialized, enable starts the gateway and disable is only logged. With Running,
        /// enable refreshes the policy and disable stops the engine. Any other state does nothing.
        /// </summary>
        public async Task StartSwgAsync(bool enable, string userId, string tenantId, string installationId, CancellationToken ct, string policy = null)
        {
            await _initializationCompleted.Task;

            // Taken outside the try block: if the token is cancelled, WaitAsync throws without
            // acquiring the semaphore, and the finally block must not release it.
            await _swgLock.WaitAsync(ct);

            try
            {
                // Runs before the state check, so a tenant change is applied even when the request
                // is a disable.
                UpdateTenantId(tenantId);

                switch (_swgState)
                {
                    case SwgState.None:
                    case SwgState.Initialized:
                        if (!enable)
                        {
                            Log.Warn($"SWG: Cannot disable SWG because of unexpected state: {_swgState}");
                            break;
                        }

                        // Covers both states: from None it initializes and then starts in the same
                        // call; from Initialized it only starts.
                        await StartOrRefreshSwgAsync(userId, tenantId, installationId, policy);
                        break;

                    case SwgState.Running:
                        if (enable)
                        {
                            Log.Info($@"SWG: Refreshing SWG rules because of state={_swgState}");
                            await StartOrRefreshSwgAsync(userId, tenantId, installationId, policy);
                        }
                        else
                        {
                            Log.Info($@"SWG: Stopping SWG because of state={_swgState}, enableFlag = {enable}");
                            await StopSwgInBackgroundAsync();
                        }
                        break;
                }
                 
            }
            finally
            {
                _swgLock.Release();
            }
        }

        /// <summary>
        /// Moves the gateway from None to Initialized. If the engine cannot be set up or its
        /// WiF8QYAO2B5 call fails, the state stays None. A later start then tries again and reuses
        /// any engine that was already created, because SetupSecurityEngine returns early when one
        /// exists.
        /// </summary>
        private void InitializeSwg(string policy)
        {
            if (_swgState != SwgState.None)
            {
                Log.Error("Cannot initialize SWG. Unexpected state.");
                return;
            }

            if (!SetupSecurityEngine(policy))
            {
                Log.Error("SWG: Failed to setup security engine");
                return;
            }

            // Comparing with true makes a null engine count as a failure as well as a false
            // result.
            if (_securityEngine?.WiF8QYAO2B5() != true)
            {
                Log.Error($@"Security engine initialization failed.");
                return;
            }

            _swgState = SwgState.Initialized;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only when the
        /// EVBEZO_MALWARE_PROTECTION symbol is defined; the method body itself is always compiled.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void InitializeMalwareProtection()
        {
            // A null _malwareProtection counts as a failure here, the same as a false result.
            if (_malwareProtection?.pfPbs5JfkE() != true)
            {
                Log.Error($@"Malware protection initialization failed");
            }
        }

        /// <summary>
        /// Reads _swgModule, so it must run after InitializeModule has obtained the module;
        /// StartOrRefreshSwgAsync makes sure of this by awaiting _initializationCompleted.
        /// </summary>
        private ISecurityEngine CreateP81SecurityEngine()
        {
            Log.Info("SWG: Creating EVBEZO security engine");
            return new P81SecurityEngine(_swgModule, _clientHost, _cacheService, _sessionManager, _engineHost);
        }

        /// <summary>
        /// The engine type name comes from the optional local config. With no config file it stays
        /// string.Empty. With a config that lacks the nested value, -1 maps to null. Values 0 to 4
        /// map to one of the EngineTypeNames entries.
        /// </summary>
        private ISecurityEngine CreateFireflySecurityEngine()
        {
            Log.Info("SWG: Creating Firefly security engine");
            string engineTypeName = string.Empty;

            if (_localEngineConfig != null)
            {
                int algorithm = _localEngineConfig?.RKCGVxflc3?.nNCG1BAUIy ?? -1;
                engineTypeName = GetEngineTypeName(algorithm);
            }

            return new FireflySecurityEngine(_swgModule, _clientHost, engineTypeName, _engineHost);
        }

        private void PrepareMalwareProtection()
        {
            MalwareProtection.UKUbAviLG0();
        }

        /// <summary>
        /// Creates the engine for a resolved type, and refuses if an engine already exists. Tquic
        /// creates the P81 engine; the Firefly type creates the Firefly engine and also runs the
        /// static malware protection preparation. A null type, an unhandled type or a constructor
        /// exception returns false.
        /// </summary>
        private bool CreateSecurityEngine(SecurityEngineType? securityEngineType)
        {
            if (_securityEngine != null)
            {
                Log.Error($@"SWG: Security Engine instance is already present. Cannot create a new instance of type {securityEngineType}");
                return false;
            }

            try
            {
                if (securityEngineType != null)
                {
                    switch (securityEngineType)
                    {
                        case SecurityEngineType.Tquic:
                            _securityEngine = CreateP81SecurityEngine();
                            return true;
                        
                        case SecurityEngineType.Firefly:
                            _securityEngine = CreateFireflySecurityEngine();
                            PrepareMalwareProtection();
                            return true;
                    }
                }

                // Reached for a null type and for any value other than the two cases above.
                Log.Error($@"SWG: Unsupported security engine type: {_securityEngineType}");
            }
            catch (Exception exc)
            {
                Log.Error(exc, "SWG: Unexpected exception inside security engine constructor");
            }

            return false;
        }

        /// <summary>
        /// Returns true at once if an engine exists, which is how a start after a stop reuses the
        /// same instance. A failure while resolving the type is only logged, and creation is still
        /// attempted with whatever _securityEngineType holds; a null type makes
        /// CreateSecurityEngine return false.
        /// </summary>
        private bool SetupSecurityEngine(string policy)
        {
            if (_securityEngine != null)
            {
                Log.Info($@"Security engine is already configured as {_securityEngineType}");
                return true;
            }

            try
            {
                ResolveSecurityEngineType(policy);
            }
            catch (Exception exc)
            {
                Log.Error(exc, "SWG: Failed to setup security engine");
            }

            try
            {
                return CreateSecurityEngine(_securityEngineType);
            }
            catch (Exception exc)
            {
                Log.Error(exc, "SWG: exception in internalCreateSecurityEngine");
            }

            return false;
        }

        /// <summary>
        /// Resolves the engine type once, from the policy JSON. A nested flag of true gives Firefly
        /// and false gives Tquic. A null or unparsable policy, or a missing flag, falls back to
        /// Firefly. Example: a policy whose flag is false gives SecurityEngineType.Tquic, and later
        /// calls return early without reading any new policy.
        /// </summary>
        private void ResolveSecurityEngineType(string policy)
        {
            if (_securityEngineType != null)
            {
                return;
            }

            try
            {
                // A null policy string makes Newtonsoft throw ArgumentNullException; the catch
                // below turns that, or a null intermediate object, into the default choice.
                RemotePolicy policyContainerPayload =
                    JsonConvert.DeserializeObject<RemotePolicy>(policy);
                if (policyContainerPayload != null && policyContainerPayload.ojs9g2dm0q.f0EH6fNnK5 != null)
                {
                    bool fireflyEnabled = policyContainerPayload.ojs9g2dm0q.f0EH6fNnK5 ?? false;
                    _securityEngineType = fireflyEnabled ? SecurityEngineType.Firefly : SecurityEngineType.Tquic;
                    Log.Info($@"SWG: Security engine type defined by remote config: {_securityEngineType}");
                    return;
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc, "SWG: Failed to parse Firefly enabled flag from policy. Exception: " + exc.Message);
            }

            // Only reached when the policy gave no usable flag, because the branch above returns.
            _securityEngineType = SecurityEngineType.Firefly;
            Log.Info($@"SWG: Security engine type defined by default: {_securityEngineType}");
        }
        
        /// <summary>
        /// Maps the local config's algorithm index to an engine type name: 0 to 4 each pick one
        /// EngineTypeNames entry, and any other value, including the -1 default, gives null.
        /// </summary>
        private static string GetEngineTypeName(int algorithm)
        {
            switch (algorithm)
            {
                case 0:
                {
                    return EngineTypeNames.st5Tuh2Qhm; 
                }
                case 1:
                {
                    return EngineTypeNames.jrdT2fptPb;
                }
                case 2:
                {
                    return EngineTypeNames.aZCT6pCXMs;
                }
                case 3:
                {
                    return EngineTypeNames.QV6TPUIUDR;
                }
                case 4:
                {
                    return EngineTypeNames.pWpTJoB9ga;
                }
                default:
                {
                    return null; 
                }
            } 
        }

        /// <summary>
        /// Moves the gateway from Initialized to Running. An exception from the engine's start call
        /// is treated as false. On failure the state stays Initialized, so the next enabling
        /// StartSwgAsync tries the start again.
        /// </summary>
        private void StartSecurityEngine(string userId, string tenantId, string policy)
        {
            if (_swgState != SwgState.Initialized)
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

            bool started = false;

            try
            {
                started = _securityEngine.z098Q0kM7Z3(userId, tenantId, policy);
            }
            catch (Exception exc)
            {
                Log.Error(exc, "SWG: Failed to start " + (_securityEngine?.Qtp8Qz259XS() ?? "null") + " security engine");
            }

            Log.Info($"SWG: {_securityEngine.Qtp8Qz259XS()}: start returned {started}");

            if (!started)
            {
                Log.Error("SWG: Failed to start " + _securityEngine.Qtp8Qz259XS() + " security engine. Aborting.");
                return;
            }

            // The two firewall calls run only after a successful engine start, and before the
            // state becomes Running.
            FirewallController.YEeDlvkA9d();
            FirewallController.wDZDnnWvmO();

            _swgState = SwgState.Running;
        }

        /// <summary>
        /// Attempts the start once and records the result in the status reporter, which
        /// StartMalwareProtectionRetry later reads.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void StartMalwareProtection()
        {
            if (_malwareProtection == null)
            {
                Log.Error("SWG: _malwareProtection is null, cannot start");
                return;
            }

            bool started = _malwareProtection.NxhbFxV2pX();
            Log.Info($@"SWG: _malwareProtection.start returned {started}");

            _protectionStatusReporter.waebacH0IC(ProtectionFeature.EVBEZO_Malware, started);
        }

        /// <summary>
        /// Launches a retry loop only when the reporter does not show malware protection as started
        /// and no loop is already running. A fresh token source is created first, because
        /// RunMalwareRetry reads it when the loop begins.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void StartMalwareProtectionRetry()
        {
            if (!_protectionStatusReporter.WRCbvHcPik(ProtectionFeature.EVBEZO_Malware) && !_malwareRetryRunning)
            {
                _malwareRetryCts = new CancellationTokenSource();
                Task.Run(RunMalwareRetry);
            }
        }

        /// <summary>
        /// Tries to start malware protection, then waits MalwareRetryDelayMs and tries again until
        /// a start succeeds or the token is cancelled. Example: attempts fail at 0 s and 120 s and
        /// succeed at 240 s, so the loop ends after three attempts. When it exits it clears the
        /// flag and completes _malwareRetryCompleted.
        /// </summary>
        private async Task RetryStartMalwareProtectionAsync(CancellationToken cancellationToken)
        {
            Log.Info("SWG: start StartMPAsync retry");

            _malwareRetryRunning = true;
            _malwareRetryCompleted = new TaskCompletionSource();

            while (!cancellationToken.IsCancellationRequested)
            {
                if (_malwareProtection.NxhbFxV2pX())
                {
                    _protectionStatusReporter.waebacH0IC(ProtectionFeature.EVBEZO_Malware, true);
                    Log.Info("SWG: start MP succeeded!!");
                    break;
                }

                try
                {
                    // A cancelled token makes Task.Delay throw TaskCanceledException, which ends
                    // the loop here instead of waiting out the full two minutes.
                    await Task.Delay(MalwareRetryDelayMs, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    Log.Info("SWG: StartMPAsync canceled.");
                    break;
                }
            }

            _malwareRetryRunning = false;
            _malwareRetryCompleted.SetResult();
            Log.Info("SWG: stop MonitorMPAsync");
        }

        /// <summary>
        /// Does nothing when no loop is running. Otherwise it cancels the loop and waits for it to
        /// exit, so once this returns no further start attempt will follow.
        /// </summary>
        private async Task StopMalwareRetryAsync()
        {
            if (!_malwareRetryRunning)
            {
                return;
            }

            try
            {
                _malwareRetryCts.Cancel();
            }
            catch (Exception ex)
            {
                Log.Error("SWG: failed to cancel token." + ex.Message);
            }

            try
            {
                await _malwareRetryCompleted.Task;
            }
            catch (Exception ex)
            {
                Log.Error("SWG:exception occurred: " + ex.Message);
            }

            _malwareRetryRunning = false;
        }

        /// <summary>
        /// While the session manager is still initializing, the cached policy is returned without
        /// any network call. Otherwise tokens are refreshed if expired and the rules are requested
        /// with the current access token, which is null when there is no SDP session. A non-null
        /// result is cached and returned; a null result or any exception falls back to the cache.
        /// </summary>
        private string FetchPolicy(string userId, string tenantId, string installationId)
        {
            if (_sessionManager.IsInitializing)
            {
                return _cacheService.GetSwgPolicyFromCache();
            }

            try
            {
                _sessionManager.CheckAndRefreshTokensIfExpired();
                string accessToken = _sessionManager.SdpSession?.AccessToken;
                var remoteWebApi = WebApi.NewSmbWebApiClient(null);

                string rules = remoteWebApi.GetSwgRules(accessToken, userId, tenantId, installationId);
                if (rules != null)
                {
                    // Caching the remote rules lets a later fetch during session initialization,
                    // or after a failed request, return them.
                    _cacheService.SaveSwgConfigCacheData(_sessionManager.HostName, true, rules);
                    return rules;
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc, "SWG: Failed to retrieve policy from remote endpoint, will use local one (if any)");
            }

            return _cacheService.GetSwgPolicyFromCache();
        }

        /// <summary>
        /// Hands a new policy to a running engine through kL38QtikXuS; _swgState is left unchanged
        /// whatever the outcome.
        /// </summary>
        private void RefreshSecurityEngine(string userId, string tenantId, string policy)
        {
            if (_swgState != SwgState.Running)
            {
                Log.Error($@"SWG: Cannot refresh SWG due to invalid state. Expected {SwgState.Running}, Received {_swgState}");
                return;
            }

            if (_securityEngine == null)
            {
                Log.Error("SWG: _securityEngine is null, cannot refresh policy");
                return;
            }
            
            _securityEngine.kL38QtikXuS(userId, tenantId, policy);
        }

        /// <summary>
        /// The body runs through Task.Run, so the synchronous web call in FetchPolicy and the
        /// native engine calls block a pool thread rather than the caller. A policy supplied by the
        /// caller is cached; otherwise one is fetched. Example: from None, a successful
        /// InitializeSwg leaves Initialized, and the switch then starts the engine, so one call
        /// ends in Running. If initialization fails, the state stays None and the default branch
        /// only logs.
        /// </summary>
        private async Task StartOrRefreshSwgAsync(string userId, string tenantId, string installationId, string policy = null)
        {
            await Task.Run(async () =>
            {
                await _initializationCompleted.Task;

                if (!policy.IsNullOrEmpty())
                {
                    // Caching a supplied policy lets FetchPolicy fall back to it later.
                    _cacheService.SaveSwgConfigCacheData(_sessionManager.HostName, true, policy);
                }
                else
                {
                    policy = FetchPolicy(userId, tenantId, installationId);
                }

                Log.Info($"SWG: StartSWG: state: {_swgState}");

                if (_swgState == SwgState.None)
                {
                    Log.Info("SWG: calling internalInitializeSWG");
                    InitializeSwg(policy);
                }

                switch (_swgState)
                {
                    case SwgState.Initialized:
                        Log.Info("SWG: going to start SWG features");
                        StartSecurityEngine(userId, tenantId, policy);
                        break;
                    case SwgState.Running:
                        Log.Info("SWG: going to refresh SWG features");
                        RefreshSecurityEngine(userId, tenantId, policy);
                        break;

                    default:
                        Log.Warn($@"Cannot start or refresh SWG due to inappropriate state ({_swgState}). Expected either Running or Initialized");
                        break;
                }
            });
        }

        /// <summary>
        /// Waits for any retry loop to exit before stopping malware protection, so a retry cannot
        /// start protection again after the stop.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private async void StopMalwareProtection()
        {
            await StopMalwareRetryAsync();
            _malwareProtection?.stop();
        }

        private async Task StopSwgInBackgroundAsync()
        {
            await Task.Run(StopSwgAfterInitAsync);
        }

        private Task ReleaseSecurityInBackground()
        {
            return Task.Run(ReleaseSecurityAsync);
        }

        /// <summary>
        /// Moves split tunneling from None to Initialized when IBdFA8BFTv returns true, and also
        /// calls the firewall controller. A null wrapper or a false result leaves the state at
        /// None, so StartSplitTunnelingAsync tries again later.
        /// </summary>
        private void InitializeSplitTunneling()
        {
            if (_splitTunnelingState != SwgState.None)
            {
                Log.Error($@"Cannot initialize SplitTunneling due to invalid state");
                return;
            }

            if (_splitTunneling?.IBdFA8BFTv() ?? false)
            {
                _splitTunnelingState = SwgState.Initialized;
                FirewallController.YEeDlvkA9d();
            }
        }

        /// <summary>
        /// Works only in Running and leaves the state unchanged. The settings are sent as indented
        /// JSON, and a negative interface index means no index, which is passed as null. Example:
        /// -1 becomes null and 12 becomes "12". A null wrapper yields false through the ??
        /// operator.
        /// </summary>
        private bool RefreshSplitTunneling(
            IPAddress physicalGateway,
            IPAddress vpnGateway,
            int physicalInterfaceIndex,
            int vpnInterfaceIndex,
            SplitTunnelingSettings settings)
        {
            if (_splitTunnelingState != SwgState.Running)
            {
                Log.Error($@"SWG: Cannot refresh split tunneling. Unexpected state. Expected: {SwgState.Running}, Received: {_splitTunnelingState}");
                return false;
            }

            // physicalGateway and vpnGateway must be non-null, since ToString is called on them
            // directly.
            bool result = _splitTunneling?.vvVFFNWmv4(
                       JsonConvert.SerializeObject(settings, Formatting.Indented),
                       physicalGateway.ToString(),
                       vpnGateway.ToString(),
                       physicalInterfaceIndex < 0 ? null : physicalInterfaceIndex.ToString(),
                       vpnInterfaceIndex < 0 ? null : vpnInterfaceIndex.ToString()) ?? false;
            Log.Info($"SWG: ST: Refresh result: {result}");
            return result;
        }

        /// <summary>
        /// Moves split tunneling from Initialized to Running when the native start returns true; on
        /// false the state stays Initialized. Its arguments follow the same rules as in
        /// RefreshSplitTunneling.
        /// </summary>
        private bool StartSplitTunneling(
           IPAddress physicalGateway,
           IPAddress vpnGateway,
           int physicalInterfaceIndex,
           int vpnInterfaceIndex,
           SplitTunnelingSettings settings)
        {
            if (_splitTunnelingState != SwgState.Initialized)
            {
                Log.Error($@"SWG: Cannot start split tunneling. Unexpected state. Expected: {SwgState.Initialized}, Received: {_splitTunnelingState}");
                return false;
            }

            if (_splitTunneling == null)
            {
                Log.Error($@"SWG: _splitTunneling is null, cannot start.");
                return false;
            }

            bool result = _splitTunneling.qyjFES6qdL(
                   JsonConvert.SerializeObject(settings, Formatting.Indented),
                   physicalGateway.ToString(),
                   vpnGateway.ToString(),
                   physicalInterfaceIndex < 0 ? null : physicalInterfaceIndex.ToString(),
                   vpnInterfaceIndex < 0 ? null : vpnInterfaceIndex.ToString());
            Log.Info($"SWG: ST: Start result: {result}");
            if (result)
            {
                _splitTunnelingState = SwgState.Running;
            }
            return result;
        }

        /// <summary>
        /// Moves split tunneling from Running back to Initialized, not to None, when the native
        /// stop succeeds, so a later start skips initialization.
        /// </summary>
        private void StopSplitTunneling()
        {
            if (_splitTunnelingState != SwgState.Running)
            {
                Log.Error($@"SWG: Cannot stop split tunneling. Unexpected state. Expected: {SwgState.Running}, Received: {_splitTunnelingState}");
                return;
            }

            if (_splitTunneling == null)
            {
                Log.Error($@"SWG: ST: _splitTunneling is null, cannot stop");
                return;
            }

             bool stopped = _splitTunneling.stop();
             Log.Info($"SWG: ST: Stop result: {stopped}");

            if (stopped)
            {
                _splitTunnelingState = SwgState.Initialized;
            }
        }

        /// <summary>
        /// Settings are checked for null before waiting on initialization or the lock. If the state
        /// is still None, initialization is tried first; the call then starts from Initialized or
        /// refreshes from Running. It returns false if the state is still None or any step fails.
        /// </summary>
        public async Task<bool> StartSplitTunnelingAsync(
            IPAddress physicalGateway,
            IPAddress vpnGateway,
            int physicalInterfaceIndex,
            int vpnInterfaceIndex,
            SplitTunnelingSettings settings)
        {
            if (settings == null)
            {
                Log.Error("SWG: ST: SplitTunneling settings parameter is null");
                return false;
            }

            bool result = false;

            await _initializationCompleted.Task;
            await _splitTunnelingLock.WaitAsync();

            try
            {
                if (_splitTunnelingState == SwgState.None)
                {
                    Log.Warn("InternalInitializeSplitTunneling was triggered from StartSplitTunneling!");
                    InitializeSplitTunneling();
                }

                switch (_splitTunnelingState)
                {
                    case SwgState.Initialized:
                        result = StartSplitTunneling(physicalGateway, vpnGateway, physicalInterfaceIndex, vpnInterfaceIndex, settings);

                        break;
                    case SwgState.Running:
                        result = RefreshSplitTunneling(physicalGateway, vpnGateway, physicalInterfaceIndex, vpnInterfaceIndex, settings);

                        break;
                }

                return result;
            }
            finally
            {
                _splitTunnelingLock.Release();
            }
        }

        /// <summary>
        /// Waits for module setup and the split tunneling lock, then stops; StopSplitTunneling only
        /// logs when the state is not Running.
        /// </summary>
        public async Task StopSplitTunnelingAsync()
        {
            await _initializationCompleted.Task;
            await _splitTunnelingLock.WaitAsync();

            try
            {
                StopSplitTunneling();
            }
            finally
            {
                _splitTunnelingLock.Release();
            }
        }

        /// <summary>
        /// Builds a new cert storage config from the product name, the temp directory, the storage
        /// file inside it and _installationId. Both InitializeModule and RefreshModuleConfiguration
        /// serialize it as JSON for the native module.
        /// </summary>
        private CertStorageConfig CreateCertStorageConfig()
        {
            string storagePath = Path.Combine(_tempDirectory, "swg_cert_storage.dat");
            return new CertStorageConfig
            {
                pTYC76ivkL = new CertStorageSettings
                {
                    P8HCLhV9yv = DorlaTorProcess.ProductName + " Secure Web Gateway",
                    RXICxLlaLm = DorlaTorProcess.ProductName + "netfilter2",
                    XpiCaPFHI9 = _tempDirectory,
                    s1xChr5lWx = 0,
                    QmYCdK47bU = storagePath,
                    CILCtmoBNU = _installationId,
                    Q5xUlLFWMR = "00000000-0000-0000-0000-000000000000"
                }
            };
        }

        /// <summary>
        /// Started without awaiting from UpdateTenantId. It sends a freshly built cert storage
        /// config to rxJ8nWmuAuq and awaits the HRESULT the callback delivers. A failing HRESULT
        /// becomes a COMException, and that exception, like any other, is logged and never reaches
        /// the caller. It does nothing when _swgModule2 is absent.
        /// </summary>
        private async void RefreshModuleConfiguration()
        {
            if (_swgModule2 == null)
            {
                Log.Warn("SwgModule2 is absent, cannot refresh module configuration");
                return;
            }

            CertStorageConfig config = CreateCertStorageConfig();
            SwgModuleCallback callback = new SwgModuleCallback();

            try
            {
                IntPtr context = IntPtr.Zero;
                _swgModule2.rxJ8nWmuAuq(JsonConvert.SerializeObject(config, Formatting.Indented), callback, ref context);

                int hResult = await callback.rXTFe7nPdd();
                if (!COMHelper.SUCCEEDED(hResult))
                {
                    throw new COMException("Failed to refresh configuration of swg module", hResult);
                }
            }
            catch (COMException exc)
            {
                Log.Error(exc, $"Failed to refresh configuration. hResult = {exc.ErrorCode}");
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Failed to refresh configuration. Unknown exception.");
            }
        }

        /// <summary>
        /// Runs the native setup in order: initialize the library, register the debug log callback
        /// host, get the module, query ISwgModule2, make sure the temp directory exists, then
        /// initialize the module and await its callback. A failure at the library, module or
        /// interface step faults _initializationCompleted and returns. A failure in the final try
        /// block also sends an init_failed reporting event. Only a failed log callback registration
        /// is tolerated.
        /// </summary>
        private async void InitializeModule()
        {
            Log.Info("SWG: starting initialization");

            int hResult = SwgNativeApi.neMXAX6FXs();
            if (!COMHelper.SUCCEEDED(hResult))
            {
                _initializationCompleted.TrySetException(new COMException($"Swg_InitializeLibrary failed. hResult = {hResult}", hResult));
                return;
            }

            _debugLogCallbackHost = new DebugLogCallbackHost(_clientHost);
            _debugLogCallbackHost.drdFRJdDcP(new DebugLogHandler(OnUserNotification));

            // CustomQueryInterfaceMode.Allow lets the runtime consult the host's
            // ICustomQueryInterface implementation, if it has one, when native code queries the
            // pointer.
            hResult = SwgNativeApi.x8uXcCAIqd(Marshal.GetComInterfaceForObject(_debugLogCallbackHost, typeof(IDebugLogCallback), CustomQueryInterfaceMode.Allow));
            if (!COMHelper.SUCCEEDED(hResult))
            {
                Log.Warn($"Failed to register debug log callback. hResult = {hResult}");
            }

            hResult = SwgNativeApi.MH8XrCcFsO(ref _swgModule);
            if (!COMHelper.SUCCEEDED(hResult))
            {
                _initializationCompleted.TrySetException(new COMException("Swg_GetModule failed", hResult));
                return;
            }

            try
            {
                _swgModule2 = COMHelper.QueryInterface<ISwgModule2>(_swgModule);
            }
            catch (COMException exc)
            {
                Log.Warn(exc, "Failed to retrieve ISwgModule2");
                _initializationCompleted.TrySetException(exc);
                return;
            }

            // The cert storage config built next points at this directory and a file inside it, so
            // the directory is created before the config reaches the module.
            if (!Directory.Exists(_tempDirectory))
            {
                Directory.CreateDirectory(_tempDirectory);
            }

            CertStorageConfig config = CreateCertStorageConfig();
            SwgModuleCallback callback = new SwgModuleCallback();

            try
            {
                IntPtr context = IntPtr.Zero;
                _swgModule2.WiF8QYAO2B5(JsonConvert.SerializeObject(config, Formatting.Indented), _debugLogCallbackHost, callback, ref context);

                // The native call returns before the work is done; the HRESULT arrives through the
                // callback, and awaiting it suspends this async void method.
                hResult = await callback.rXTFe7nPdd();
                if (!COMHelper.SUCCEEDED(hResult))
                {
                    throw new COMException("Failed to initialize swg module", hResult);
                }

                // Both wrappers are created only after the module has initialized, and both share
                // _swgModule.
                _malwareProtection = new MalwareProtection(_swgModule, _engineHost);
                _splitTunneling = new SplitTunneling(_swgModule);
                // Splits tunneling setup off from the gateway, so it is ready before any
                // StartSplitTunnelingAsync call is let through by _initializationCompleted.
                InitializeSplitTunneling();
                // This is set only on full success. Any exception above faults it for all waiting
                // callers.
                _initializationCompleted.SetResult();
            }
            catch (COMException exc)
            {
                // Initialization failures are reported as an event and then passed to waiting callers.
                _clientHost.mSbYviUmpl(ReportingEvent.BuildEvent("Traffic", "traffic|swg|init_failed")
                    .WithException(exc, "onSWGServiceErrorAppear", null));
                _initializationCompleted.TrySetException(exc);
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Failed to initialize SWG module. Unknown exception.");
                _clientHost.mSbYviUmpl(ReportingEvent.BuildEvent("Traffic", "traffic|swg|init_failed")
                    .WithException(exc, "onSWGServiceErrorAppear", null));
                _initializationCompleted.TrySetException(exc);
            }
        }

        private void RaiseUserNotification(UserNotification notification)
        {
            _userNotificationHandler?.Invoke(notification);
        }

        /// <summary>
        /// Stops the gateway under _swgLock and then, after releasing it, stops split tunneling
        /// under its own lock; the two locks are taken one after the other, never nested.
        /// </summary>
        public async Task StopSwgAsync()
        {
            _swgLock.Wait();

            try
            {
                await StopSwgInBackgroundAsync();
            }
            finally
            {
                _swgLock.Release();
            }

            await StopSplitTunnelingAsync();
        }

        /// <summary>
        /// Runs the native finalize call and the firewall cleanup for any split tunneling state
        /// other than None, without taking _splitTunnelingLock.
        /// </summary>
        internal void FinalizeSplitTunneling()
        {
            if (_splitTunnelingState != SwgState.None)
            {
                Log.Info("SWG: performing split tunneling finalize");
                _splitTunneling.jmUFsR6w3W();
                FirewallController.cYBDQuTqjX();
            }
        }

        /// <summary>
        /// Runs before the first instance is created, so Log and ConfigFilePath are set before the
        /// constructor calls LoadLocalConfig.
        /// </summary>
        static SwgManager()
        {
            MalwareRetryDelayMs = 120000;
            Log = LogManager.GetCurrentClassLogger();
            ConfigFileName = @"swgSecurityEngineConfig.json";
            ConfigFilePath = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), ConfigFileName);
        }

        /// <summary>
        /// InitializeModule is async void, so this wrapper returns at the first await that does not
        /// complete at once.
        /// </summary>
        private void RunInitialization()
        {
            InitializeModule();
        }

        /// <summary>
        /// Reads _malwareRetryCts when the pool thread runs it, so StartMalwareProtectionRetry must
        /// assign the source before queuing this method.
        /// </summary>
        private Task RunMalwareRetry()
        {
            return RetryStartMalwareProtectionAsync(_malwareRetryCts.Token);
        }

        /// <summary>
        /// The state returns to Initialized unless it is still None. The engine instance is kept, so
        /// a later start reuses it without creating a new one.
        /// </summary>
        private async Task StopSwgAfterInitAsync()
        {
            await _initializationCompleted.Task;

            Log.Info($@"SWG: StopSWG. state: {_swgState}");

            // These firewall calls run before the engine is stopped, and they also run when no
            // engine exists.
            FirewallController.cYBDQuTqjX();
            FirewallController.uDPDJ6yGdZ();

            _securityEngine?.stop();
            if (_swgState != SwgState.None)
            {
                _swgState = SwgState.Initialized;
            }
        }

        private async Task ReleaseSecurityAsync()
        {
            await _initializationCompleted.Task;

            _malwareProtection?.LfgbEDVIys();
            _securityEngine?.S5o8nneCXoe();
        }

        /// <summary>
        /// The ?. operator reads the delegate field once, so a handler removed concurrently cannot
        /// make it null between the check and the invoke; null notifications are dropped.
        /// </summary>
        private void OnUserNotification(UserNotification notification)
        {
            if (notification != null)
            {
                _userNotificationHandler?.Invoke(notification);
            }
        }
    }
}
