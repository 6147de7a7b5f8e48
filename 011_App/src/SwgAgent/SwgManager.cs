/*
 * Runs a native secure web gateway module and its split tunneling for the agent. The constructor
 * starts InitializeSwgAsync in the background, which loads the native library, registers a general
 * profile built from native flags and completes activationTCS. The SWG and split tunneling state
 * machines await that task before they touch native objects. Enable and disable requests come from
 * UpdateSwgState or trusted network callbacks; they are cached under _adtLock and replayed through
 * SignInAsync, which reads the policy under _stateLock and moves _swgState between Created,
 * Initialized and Running. Backend feature flags are persisted and pushed through
 * NativeFlagsRefresher, and a file watcher hands debug log level changes to the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BuildConstants;
using ComCallbacks;
using ComMessaging;
using ConfigManagerApi.Constants;
using DebugSettingsModel;
using DeviceState;
using Feature.Toggles;
using FireflyConfigModel;
using FireflyIntegration;
using GeneralProfileConfiguration;
using LogOptionsConfiguration;
using ChinaProbeResults;
using Netfilter.Firewall;
using NetworkProfileConfiguration;
using NetworkRouting;
using Newtonsoft.Json;
using NLog;
using PayloadModels;
using ProfileSync;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOn;
using sdpv2.api.model;
using SignInClient;
using SplitTunnelingControl;
using SwgCertificateCleanup;
using SwgErrors;
using SwgEventHandling;
using SwgInterop;
using SwgNativeFlagsModel;
using SwgNativeFlagsPersistence;
using SwgNativeFlagsSync;
using TrustedWiredNetworks;
using TunnelingConfiguration;
using VersionModels;
using VpnFramework;
using SwgNativeLibrary = SwgNative.NativeLibrary;
using SwgStatus = sdpv2.api.model.SwgStatus;

namespace SwgAgent
{
    /// <summary>
    /// Owns two separate lifecycles: the security engine (_swgState, guarded by _stateLock) and
    /// split tunneling (_splitTunnelingState, guarded by _stSemaphore). Both also depend on
    /// activationTCS, which only InitializeSwgAsync completes.
    /// </summary>
    public class SwgManager : ISignInClient
    {
        /// <summary>
        /// Signature of SecurityNotification. NotifyIfAllowed raises it for security events that
        /// the engine reports through the callback given in CreateSecurityEngine.
        /// </summary>
        public delegate void SecurityEventHandler(UserNotification args);

        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #region Synchronization Fields
        /// <summary>
        /// Completed with SetResult only when InitializeSwgAsync gets all the way through module
        /// registration, and faulted with TrySetException on any fatal step. The field is not
        /// reassigned in this class, so after a fault every later await of it rethrows the
        /// initialization exception.
        /// </summary>
        private TaskCompletionSource activationTCS = new TaskCompletionSource();
        /// <summary>
        /// Initial count 1, so it acts as an async mutex. SignInAsync and ShutdownAsync hold it
        /// while they change the engine state.
        /// </summary>
        private readonly SemaphoreSlim _stateLock = new SemaphoreSlim(1);
        /// <summary>
        /// Async mutex for the split tunneling transitions in StartSplitTunnelingAsync and
        /// StopSplitTunnelingAsync.
        /// </summary>
        private readonly SemaphoreSlim _stSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Guards _lastIntendedSwgState and _disabledBecauseInTrusted. This keeps UpdateSwgState
        /// and the trusted network callback from interleaving between the cache update and the
        /// resulting sign-in call.
        /// </summary>
        private readonly object _adtLock = new object();
        #endregion
        #region Firefly dependency
        private readonly YarkonEventReporter _reporter;
        private readonly TrustedWiredNetworkService _nativeCallbackHandler;
        /// <summary>
        /// Replaced on every UpdateSwgStateInternal call after the previous one is cancelled. Its
        /// token is only observed while SignInAsync waits for _stateLock.
        /// </summary>
        private CancellationTokenSource _policyTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Filled by SwgNativeLibrary.GetModule during initialization. It is then queried for the
        /// other interfaces and passed to FireflyService and SplitTunnelingManager.
        /// </summary>
        private ComBridge.Handlers.IComCallback _swgModule;
        /// <summary>
        /// Stays null until InitializeSwgAsync obtains it. RefreshModuleConfigAsync checks for null
        /// so that a flag refresh before initialization returns false.
        /// </summary>
        private SwgModule2 _nativeModuleSwg = null;
        /// <summary>
        /// Kept in a field so the managed callback stays reachable while native code holds the COM
        /// interface pointer registered for debug logs.
        /// </summary>
        private SwgEventHandler _loggerCallback;
        private readonly NetworkRouteCache _technicalEmailProvider;
        private readonly DorlaTor.Core.Configuration.ConfigurationManager _configurationManager;
        private readonly GlobalConfigManager _globalConfigManager;
        private readonly UserProfileManager _userModel;
        private readonly IFeatureToggle _ipv6NetBlocker;

        /// <summary>
        /// Optional interface. It remains null when the module does not expose IOperationHost, and
        /// then InitializeNetworkProfileAsync returns at once and the flag below never turns true.
        /// </summary>
        private IOperationHost _nativeNetworkProfile = null;
        /// <summary>
        /// Set only after the native initialize call reports success, and cleared in
        /// UninitializeNetworkProfileAsync. Start, refresh and stop of the network profile all
        /// return early while it is false.
        /// </summary>
        private bool _networkProfileInitialized = false;
        /// <summary>
        /// Created at most once, by CreateSwgSecurityEngine, and kept across stop and start.
        /// Stopping returns the state to Initialized and does not discard the engine.
        /// </summary>
        private EngineHostBase _securityEngine;
        private SplitTunnelingManager _splitTunneling;
        #endregion
        /// <summary>
        /// Moves Created to Initialized (engine created and initialized), Initialized to Running
        /// (engine started), and Running back to Initialized on stop.
        /// </summary>
        private LifecycleState _swgState = LifecycleState.Created;
        /// <summary>
        /// Same states as _swgState, but for the split tunneling manager. It only leaves Created
        /// once _splitTunneling.Initialize returns true.
        /// </summary>
        private LifecycleState _splitTunnelingState = LifecycleState.Created;
        /// <summary>
        /// Folder under the app data directory. InitializeSwgAsync creates it, and
        /// BuildGeneralProfile uses it for the certificate store file.
        /// </summary>
        private string _localCertStorage = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), "temp");
        private readonly IDeviceContextState _deviceContext;
        /// <summary>
        /// Taken from the device context at construction, or null when no context is given.
        /// BuildGeneralProfile sends it as the profile's DeviceId.
        /// </summary>
        private string _installationId;
        #region SWG State Cache
        /// <summary>
        /// Last enable request received by UpdateSwgState, with installationId kept in token. It
        /// stays null until the first such call, and until then trusted network changes only record
        /// the trusted flag.
        /// </summary>
        private SwgAgent.AccountStatus _lastIntendedSwgState;
        /// <summary>
        /// True while the device is on a trusted network. UpdateSwgState then caches the request
        /// but keeps SWG off.
        /// </summary>
        private bool _disabledBecauseInTrusted;
        /// <summary>
        /// Holds the last tenant id seen by _tenantIdChanged and starts empty, so the first sign-in
        /// only records a value and does not trigger a flag refresh.
        /// </summary>
        private string _lastResolvedIp = string.Empty;
        private List<IPAddress> _remoteServers = new List<IPAddress>();
        #endregion SWG State Cache
        /// <summary>
        /// Replaced by _onWatchedFireflyConfigChanged when the log level in the file changes.
        /// CreateSecurityEngine and BuildGeneralProfile read it.
        /// </summary>
        private FireflyConfig _securityEngineLocalConfig = new FireflyConfig();
        #region Firefly Native Flags
        /// <summary>
        /// Serializes saving backend flags to the store in OnBackendConfigApplied.
        /// </summary>
        private readonly object _nativeLock = new object();
        /// <summary>
        /// Persists the last resolved flags. The key comes from GetCachedOriginalTenantId, so
        /// GetNativeFlags can fall back to it when no backend flags have arrived yet.
        /// </summary>
        private readonly NativeFlagsStore _nativeFlagsStore;
        /// <summary>
        /// Reads flags through GetNativeFlags and applies them through RefreshModuleConfigAsync.
        /// </summary>
        private readonly NativeFlagsRefresher _nativeFlagsRefresher;
        #endregion

        /// <summary>
        /// Watches only the single local engine config file. ShutdownAsync disposes it and sets it
        /// to null.
        /// </summary>
        private FileSystemWatcher _configFileWatcher;

        /// <summary>
        /// File name of the local engine config. It is combined with the app data directory in
        /// _fireflyConfigPath.
        /// </summary>
        private static readonly string FireflyConfigName = "swgSecurityEngineConfig.json";
        /// <summary>
        /// Path passed to SwgNativeLibrary.GetLibVersion by GetFireflyVersion.
        /// </summary>
        private static readonly string _fireflyPath = Path.Combine(DorlaTorProcess.GetFireflyLibraryFolder(), "firefly.dll");

        private static readonly string _fireflyConfigPath = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), FireflyConfigName);
        #endregion

        /// <summary>
        /// Raised only through NotifyIfAllowed, which drops the event when the user profile turns
        /// security notifications off.
        /// </summary>
        public event SecurityEventHandler SecurityNotification;

        public bool DisabledBecauseInTrusted => _disabledBecauseInTrusted;

        public LifecycleState SwgState => _swgState;

        /// <summary>
        /// Order matters. The trusted network handler and BackendConfigApplied are wired, the local
        /// config is loaded, the watcher is created, and only then does initialization start on the
        /// thread pool. nativeCallbackHandler and globalConfigManager are dereferenced here, so
        /// they must not be null; deviceContext and the IPv6 blocker may be.
        /// </summary>
        public SwgManager(
            IDeviceContextState deviceContext,
            SdpChannel sdpChannel,
            GlobalConfigManager globalConfigManager,
            NetworkRouteCache technicalEmailProvider,
            YarkonEventReporter reporter,
            TrustedWiredNetworkService nativeCallbackHandler,
            UserProfileManager userModel,
            DorlaTor.Core.Configuration.ConfigurationManager configurationManager,
            IFeatureToggle ipv6NetComponentBlocker = null)
        {
            _deviceContext = deviceContext;
            // A null device context gives a null DeviceId in the general profile rather than an
            // exception here.
            _installationId = deviceContext != null ? deviceContext.InstallationId : null;
            _globalConfigManager = globalConfigManager;
            _technicalEmailProvider = technicalEmailProvider;
            // A missing blocker is only logged. Every later use goes through ?., so IPv6 blocking
            // is simply skipped.
            if (ipv6NetComponentBlocker == null)
            {
                Logger.Info("IPv6 Component blocker is not valid");
            }
            _ipv6NetBlocker = ipv6NetComponentBlocker;
            _reporter = reporter;
            _nativeCallbackHandler = nativeCallbackHandler;
            _userModel = userModel;
            _configurationManager = configurationManager;
            // Registered before activation. A callback that arrives early reaches SignInAsync,
            // which waits on activationTCS before acting.
            _nativeCallbackHandler.AddSwgChangedHandler(UpdateSwgStateBasedOnTrustedNetworkChange);
            _securityEngineLocalConfig = LoadSecurityEngineLocalConfiguration(_fireflyConfigPath);

            // The store key comes from GetCachedOriginalTenantId, so saved flags follow the
            // original tenant of the device.
            _nativeFlagsStore = new NativeFlagsStore(GetCachedOriginalTenantId, null);
            _nativeFlagsRefresher = new NativeFlagsRefresher(GetNativeFlags, RefreshModuleConfigAsync);
            // Backend config updates can arrive at any time. OnBackendConfigApplied persists them
            // and asks the refresher to push a change to the module.
            _globalConfigManager.BackendConfigApplied += OnBackendConfigApplied;

            // Serialization is only for the log line. A failure is logged as a warning and does
            // not stop construction.
            try
            {
                var serializedConfig = JsonConvert.SerializeObject(
                    _securityEngineLocalConfig,
                    Formatting.Indented
                );
                Logger.Info($"SWG: Local security engine configuration: {serializedConfig}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SWG: Failed to serialize local security engine configuration");
            }

            // Set up after the config has been loaded, so the default file that
            // LoadSecurityEngineLocalConfiguration may write does not reach the handler.
            _setupConfigChangeWatcher();

            // fire and forget. NOT blocking
            Task.Run(() => InitializeSwgAsync());
        }
        //only for unit testing
        public SwgManager()
        {
        }

        /// <summary>
        /// A null notification is dropped. A missing profile or setting counts as allowed, because
        /// GetValueOrDefault(true) turns null into true; only an explicit false suppresses the
        /// event.
        /// </summary>
        private void NotifyIfAllowed(UserNotification notification, string source)
        {
            if (notification == null)
            {
                return;
            }

            var profile = _userModel?.GetCurrentUserProfile();
            Logger.Trace($"{source} notification check: ShowIASecurityNotifications={profile?.ShowIASecurityNotifications?.Value}, " +
                         $"Enforced={profile?.ShowIASecurityNotifications?.Enforced}, " +
                         $"EventTitle={notification.Title}");

            bool? showNotifications = profile?.ShowIASecurityNotifications?.Value;
            // Example: ShowIASecurityNotifications.Value null gives true, so the event fires;
            // false suppresses it.
            if (showNotifications.GetValueOrDefault(true))
            {
                SecurityNotification?.Invoke(notification);
            }
        }

        /// <summary>
        /// Returns the firefly version parsed from the JSON that the native library writes, or null
        /// on any failure. It tries a 128-byte buffer first. If the library reports
        /// SWG_E_BUFFER_TOO_SMALL, the required size comes back through ref size and exactly one
        /// retry is made with a buffer of that size.
        /// </summary>
        public string GetFireflyVersion()
        {
            try
            {
                Logger.Info("looking for firefly.dll at: " + _fireflyPath);
                // Starting size. The native call overwrites it with the written or required
                // length.
                uint size = 128u;
                byte[] buffer = new byte[(int)size];
                int hResult = SwgNativeLibrary.GetLibVersion(_fireflyPath, buffer, ref size);
                if (hResult == SwgHResults.GetSwgSuccess())
                {
                    // Only the first size bytes are decoded as ASCII, and trailing NUL characters
                    // are trimmed before parsing.
                    string json = Encoding.ASCII.GetString(buffer, 0, (int)size).TrimEnd('\0');
                    Logger.Info("GetFireflyVersion JSON result: " + json);
                    return ParseFireflyVersion(json);
                }

                // Any other error code skips the retry and goes straight to the warning below. A
                // second failure after the retry also ends there.
                if (hResult == SwgHResults.SWG_E_BUFFER_TOO_SMALL)
                {
                    Logger.Trace($"GetFireflyVersion - buffer too small, retrying with size: {size}");
                    buffer = new byte[(int)size];
                    hResult = SwgNativeLibrary.GetLibVersion(_fireflyPath, buffer, ref size);
                    if (hResult == SwgHResults.GetSwgSuccess())
                    {
                        string json = Encoding.ASCII.GetString(buffer, 0, (int)size).TrimEnd('\0');
                        Logger.Info("SWG: GetFireflyVersion JSON result: " + json);
                        return ParseFireflyVersion(json);
                    }
                }

                // The hResult is logged as eight hex digits together with its symbolic name from
                // SwgHResults.
                Logger.Warn($"GetFireflyVersion failed with hResult: 0x{hResult:X8} ({SwgHResults.GetErrorName(hResult)}), path: {_fireflyPath}");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get firefly version, path: " + _fireflyPath);
                return null;
            }
        }

        /// <summary>
        /// Expects JSON that maps to AgentModules with a Firefly.Version value. A missing section
        /// gives null, and malformed JSON is logged and also gives null.
        /// </summary>
        private string ParseFireflyVersion(string json)
        {
            try
            {
                string version = JsonConvert.DeserializeObject<AgentModules>(json)?.Firefly?.Version;
                Logger.Info("Parsed firefly version: " + (version ?? "null"));
                return version;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to parse firefly version from JSON: " + json);
                return null;
            }
        }

        /// <summary>
        /// Runs when the global config manager applies a backend config. Non-null flags are
        /// resolved and saved under _nativeLock; the fallback lambda is never reached here because
        /// the flags are known to be non-null. The refresher is then asked outside the lock to push
        /// the flags to the module if they differ.
        /// </summary>
        private void OnBackendConfigApplied()
        {
            lock (_nativeLock)
            {
                var flags = _globalConfigManager.LastBackendFeatureFlags;
                if (flags != null)
                    _nativeFlagsStore.Save(ResolveFeatureFlags(flags, () => null));
            }

            // The returned task is not awaited, so this handler returns before any native refresh
            // completes.
            _nativeFlagsRefresher.RefreshIfChangedAsync();
        }

        /// <summary>
        /// Prefers the live backend flags, then the stored copy, then default(NativeFlags) when
        /// neither exists.
        /// </summary>
        private NativeFlags GetNativeFlags() =>
            ResolveFeatureFlags(_globalConfigManager?.LastBackendFeatureFlags, () => _nativeFlagsStore?.Load());

        // Where the cached firefly flags came from, for the diag line only.
        private string BackendSourceDiag() =>
            _globalConfigManager?.LastBackendFeatureFlags != null
                ? "from the backend config"
                : _nativeFlagsStore?.Load().HasValue == true
                    ? "saved from the last backend config"
                    : "nothing saved yet";

        /// <summary>
        /// Maps the backend flag set to NativeFlags by checking two keys. The first constructor
        /// argument comes from the HTTP/2 key and the second from the invalid certificate blocking
        /// key. Example: a set holding only "ffKey.agent.swg.h2" gives NativeFlags(true, false). A
        /// null set defers to cachedFallback, and a null fallback result gives the default value.
        /// </summary>
        internal static NativeFlags ResolveFeatureFlags(
            IReadOnlySet<string> featureFlags, Func<NativeFlags?> cachedFallback)
        {
            if (featureFlags == null)
                return cachedFallback().GetValueOrDefault();
            return new NativeFlags(
                featureFlags.Contains("ffKey.agent.swg.h2"),
                featureFlags.Contains("ffKey.agent.swg.block.invalid.certificate"));
        }

        /// <summary>
        /// Uses the device context's own OriginalTenantId when it is non-empty, otherwise the one
        /// from the service context state. A null device context yields null.
        /// </summary>
        private string GetCachedOriginalTenantId() =>
            !string.IsNullOrEmpty(_deviceContext?.OriginalTenantId)
                ? _deviceContext.OriginalTenantId
                : _deviceContext?.GetServiceContextState()?.OriginalTenantId;

        /// <summary>
        /// Handles a trusted network change. When the device enters a trusted
        /// network, SWG is stopped; when it leaves, SWG is restarted if the user
        /// intended it to be on.
        /// </summary>
        private void UpdateSwgStateBasedOnTrustedNetworkChange(bool e)
        {
            // e is true when the device has entered a trusted network.
            Logger.Trace($"UpdateSwgStateBasedOnTrustedNetworkChange({e})");

            bool shouldSwgBeEnabled;

            lock (_adtLock)
            {
                // Recorded before the null check, so a later UpdateSwgState still sees the trusted
                // status even if no request was cached yet.
                _disabledBecauseInTrusted = e;
                if (_lastIntendedSwgState == null)
                {
                    Logger.Trace("No cached swg state, skipping UpdateSWGState call");
                    return;
                }

                // Example: leaving a trusted network (e false) with a cached enabled request gives
                // true; entering one (e true) always gives false.
                shouldSwgBeEnabled = !e && _lastIntendedSwgState.enabled;

                Logger.Trace("Update SWG state based on new TN status: enable = " + shouldSwgBeEnabled);
                // Replays the cached user, tenant and installation id, so the sign-in uses the
                // same identity as the last explicit request.
                UpdateSwgStateInternal(
                    shouldSwgBeEnabled,
                    _lastIntendedSwgState.userId,
                    _lastIntendedSwgState.tenantId,
                    _lastIntendedSwgState.token);

                // Kept in step with the value just requested, inside the same lock.
                _deviceContext.IsSwgEnabled = shouldSwgBeEnabled;
            }

            // With the troubleshooting option on, a failure event is reported in place of the
            // success event. The state change above has already been requested either way.
            if (Troubleshooting.OnpForceSwgError())
            {
                // testing event: MOBILE-10150 - OnpSwg-Status-Change Event
                _reporter.ReportEvent(ReportingEvent.BuildOnpSwgStatusChangeOnTrustedNetworkEvent(
                        shouldSwgBeEnabled,
                        false,
                        "Error simulated by troubleshooting opttion",
                        "wired_network"));
                return;
            }

            // Success report for the trusted network driven status change, with an empty error
            // text.
            _reporter.ReportEvent(ReportingEvent.BuildOnpSwgStatusChangeOnTrustedNetworkEvent(
                    shouldSwgBeEnabled,
                    true,
                    "",
                    "wired_network"));
        }

        /// <summary>
        /// Entry point for explicit enable and disable requests. The request is always cached, so a
        /// trusted network exit can replay it later. While on a trusted network the engine is left
        /// alone and IsSwgEnabled is forced to false; otherwise the request goes through
        /// UpdateSwgStateInternal.
        /// </summary>
        public void UpdateSwgState(bool enable, string userId, string tenantId, string installationId)
        {
            Logger.Info($"UpdateSwgState: enable = {enable}, userId = {userId}, tenantId = {tenantId}");
            lock (_adtLock)
            {
                _lastIntendedSwgState = new SwgAgent.AccountStatus
                {
                    enabled = enable,
                    userId = userId,
                    tenantId = tenantId,
                };
                // The installation id is kept in the token field and handed back as installationId
                // when the request is replayed.
                _lastIntendedSwgState.token = installationId;
                // Only the reported flag changes in this branch, because SWG was already stopped
                // when the trusted network was entered.
                if (_disabledBecauseInTrusted)
                {
                    Logger.Info("UpdateSwgState: skipping state change because DisabledBecauseInTrusted = true");
                    enable = false;
                }
                else
                {
                    UpdateSwgStateInternal(enable, userId, tenantId, installationId);
                }
                _deviceContext.IsSwgEnabled = enable;
            }
        }

        /// <summary>
        /// Cancels the previous call's token first. A sign-in still waiting for _stateLock then
        /// ends with a cancellation instead of running stale parameters. Exceptions from Cancel are
        /// ignored, so a fresh source is always created. The SignInAsync task is not awaited, so
        /// _adtLock in the callers covers only starting the sign-in, not its completion.
        /// </summary>
        private void UpdateSwgStateInternal(bool enable, string userId, string tenantId, string installationId)
        {
            Logger.Info($"UpdateSwgStateInternal: enable = {enable}, userId = {userId}, tenantId = {tenantId}");

            // Cancel any in-flight policy fetch from a previous call
            try
            {
                _policyTokenSource.Cancel();
            }
            catch {/*ignore*/}
            _policyTokenSource = new CancellationTokenSource();

            SignInAsync(enable, userId, tenantId, installationId, _policyTokenSource.Token);
        }

        /// <summary>
        /// Loads the config through FileStorage. If the file did not exist, the loaded value is
        /// saved so that the file now exists for the watcher. Any exception, including one from the
        /// save, is logged and replaced by CreateDefaultConfiguration.
        /// </summary>
        private static FireflyConfig LoadSecurityEngineLocalConfiguration(string configPath)
        {
            try
            {
                var storage = FileStorage<FireflyConfig>.ForFile(configPath);
                var config = storage.Load();

                if (!File.Exists(configPath))
                {
                    storage.Save(config);
                    Logger.Info($"SWG: Created default security engine local configuration at: {configPath}");
                }

                return config;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to load local security engine configuration");
                return CreateDefaultConfiguration();
            }
        }

        /// <summary>
        /// Fallback with debug level 2, which MapDebugLevel turns into the info level name.
        /// </summary>
        private static FireflyConfig CreateDefaultConfiguration()
        {
            return new FireflyConfig
            {
                Firefly = new DebugSettings
                {
                    DebugLogsLevel = 2,
                },
            };
        }

        /// <summary>
        /// Sets up a FileSystemWatcher to monitor the SWG configuration file for changes.
        /// When the Debug field changes, the log level is updated in the Firefly SDK.
        /// </summary>
        private void _setupConfigChangeWatcher()
        {
            try
            {
                // The watcher needs the directory and the file name separately, so both are split
                // from the single config path.
                var configFilePath = _fireflyConfigPath;

                var directory = Path.GetDirectoryName(configFilePath);
                var filename = Path.GetFileName(configFilePath);

                // Ensure directory exists
                if (!Directory.Exists(directory))
                {
                    // FileSystemWatcher throws when its directory does not exist, so the directory
                    // is created first.
                    Directory.CreateDirectory(directory);
                }

                // Filters on size and last write only. One save can raise Changed more than once;
                // the handler compares log levels and ignores repeated events with the same value.
                _configFileWatcher = new FileSystemWatcher(directory, filename)
                {
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };

                _configFileWatcher.Changed += _onWatchedFireflyConfigChanged;

                Logger.Info($"SWG: File watcher set up for: {_fireflyConfigPath}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SWG: Failed to set up config file watcher");
            }
        }

        /// <summary>
        /// Called when the SWG configuration file is changed.
        /// Reads the new configuration and updates the security engine's Log level if it changed.
        /// </summary>
        private void _onWatchedFireflyConfigChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // A delete or rename can also end in this handler, so a missing file is ignored.
                // This also keeps the load below from writing a default file.
                if (!File.Exists(_fireflyConfigPath))
                    return;

                // A parse failure inside the load returns the default config, so a broken edit can
                // move the level back to 2.
                var newConfig = LoadSecurityEngineLocalConfiguration(_fireflyConfigPath);

                // The ?. operators below still treat a config without a Firefly section as level
                // null.
                if (newConfig == null)
                {
                    Logger.Warn("SWG: Loaded new configuration is null, ignoring change");
                    return;
                }

                // Nullable ints: a missing section on either side compares as null, so removing
                // the section from a file that had a level still counts as a change.
                var oldLogLevel = _securityEngineLocalConfig?.Firefly?.DebugLogsLevel;
                var newLogLevel = newConfig?.Firefly?.DebugLogsLevel;

                // Check if Log level changed
                if (oldLogLevel == newLogLevel)
                {
                    // Unchanged levels end here, which also absorbs duplicate watcher events.
                    Logger.Info($"SWG: Log level was not changed");
                    return;
                }

                Logger.Info($"SWG: Configuration file changed - Debug log level updated from {oldLogLevel} to {newLogLevel}");

                // Update the stored configuration
                _securityEngineLocalConfig = newConfig;

                // The new config is stored before this check. An engine created later picks up the
                // new level even though nothing is pushed now.
                if (_securityEngine == null)
                {
                    Logger.Error("SWG: _securityEngine is null, cannot refresh policy");
                    return;
                }

                // A null level becomes -1, which MapDebugLevel maps to null. The log line then
                // shows the info default.
                var fireflyLogLevel = MapDebugLevel(newLogLevel ?? -1);
                Logger.Info("SWG: Firefly log level mapped to: " + (fireflyLogLevel ?? "default (INFO)"));
                // Wraps only the log level string in a config envelope, so the engine receives
                // just that one setting.
                var debugLogConfig = new ConfigEnvelope<ConfigItem<string>>(new ConfigItem<string>(fireflyLogLevel));

                try
                {
                    // The boolean result is not checked. Only an exception is logged, and the
                    // stored config stays updated either way.
                    _securityEngine.IsConfigurationValid(JsonConvert.SerializeObject(debugLogConfig, Formatting.Indented));
                }
                catch (Exception exc)
                {
                    Logger.Error(exc, "SWG: Failed to updateConfiguration " + (_securityEngine?.GetEngineName() ?? "null") + " ");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SWG: Error processing config file change");
            }
        }

        /// <summary>
        /// Called under _stateLock at the start of each sign-in. The first non-empty tenant id is
        /// only recorded. Later, a different value is recorded and triggers a native flag refresh.
        /// Example: empty then "A" records "A"; "A" then "B" records "B" and refreshes; "B" again
        /// does nothing.
        /// </summary>
        private void _tenantIdChanged(string tenantId)
        {
            if (_lastResolvedIp.IsNullOrEmpty())
            {
                _lastResolvedIp = tenantId;
                return;
            }

            if (tenantId != _lastResolvedIp)
            {
                _lastResolvedIp = tenantId;
                RefreshNativeFlags();
            }
        }

        #region Swg State Machine
        /// <summary>
        /// Waits for activation, which rethrows if initialization failed, then takes _stateLock
        /// with the caller's token. Created or Initialized with enable fetches the policy and
        /// initializes or starts the engine; with disable it only logs. Running with enable
        /// refreshes the policy, and Running with disable stops SWG. Other states fall through
        /// untouched.
        /// </summary>
        public async Task SignInAsync(bool enable, string userId, string tenantId, string installationId, CancellationToken ct)
        {
            await activationTCS.Task;
            await _stateLock.WaitAsync(ct);
            try
            {
                // Runs inside the lock, so _lastResolvedIp is only changed by one sign-in at a
                // time.
                _tenantIdChanged(tenantId);
                var state = _swgState;
                if (state == LifecycleState.Created || state == LifecycleState.Initialized)
                {
                    if (!enable)
                    {
                        Logger.Warn($"SWG: Cannot disable SWG because of unexpected state: {_swgState}");
                        return;
                    }

                    // From Created this both initializes and starts in one call, because
                    // RefreshPolicyAsync re-reads the state after initializing.
                    await RefreshPolicyAsync(userId, tenantId, installationId);
                }
                else if (state == LifecycleState.Running)
                {
                    if (enable)
                    {
                        Logger.Info($"SWG: Refreshing SWG rules because of state={_swgState}");
                        await RefreshPolicyAsync(userId, tenantId, installationId);
                    }
                    else
                    {
                        Logger.Info($"SWG: Stopping SWG because of state={_swgState}, enableFlag = {enable}");
                        await StopSwgOnBackgroundAsync();
                    }
                }
            }
            finally
            {
                // Released in finally, so a throwing refresh or stop does not block later
                // sign-ins.
                _stateLock.Release();
            }
        }

        /// <summary>
        /// Runs on the thread pool and reads the policy that the configuration manager has cached.
        /// SwgPolicy may already be a string, an object that is serialized to JSON, or null, which
        /// becomes an empty string. From Created the engine is initialized first. The switch then
        /// sees the new state, so a successful initialization falls straight into a start.
        /// </summary>
        private async Task RefreshPolicyAsync(string userId, string tenantId, string installationId)
        {
            await Task.Run(async () =>
            {
                await activationTCS.Task;
                Logger.Info("SWG: retrieving policy from configuration manager");
                var policyUpdateMessage = GetPolicyConfig();
                // An empty string reaches the engine unchanged, while the network profile start
                // and refresh skip empty policies.
                var policyString = policyUpdateMessage.SwgPolicy as string;
                string securityEngineConfigString = policyString == null
                    ? policyUpdateMessage.SwgPolicy == null ? string.Empty : JsonConvert.SerializeObject(policyUpdateMessage.SwgPolicy)
                    : policyString;
                Logger.Info($"SWG: StartSWG: state: {_swgState}");
                // If initialization fails, the state stays Created and the switch reaches the
                // default branch, which logs and leaves things as they are.
                if (_swgState == LifecycleState.Created)
                {
                    Logger.Info("SWG: calling internalInitializeSWG");
                    InternalInitializeSWG(securityEngineConfigString);
                }
                // Initialized starts the engine, and Running pushes the new policy as a refresh.
                switch (_swgState)
                {
                    case LifecycleState.Initialized:
                        Logger.Info("SWG: going to start SWG features");
                        InternalStartSWG(userId, tenantId, securityEngineConfigString);
                        break;

                    case LifecycleState.Running:
                        Logger.Info("SWG: going to refresh SWG features");
                        InternalRefreshSWG(userId, tenantId, securityEngineConfigString);
                        break;

                    default:
                        Logger.Warn($"Cannot start or refresh SWG due to inappropriate state ({_swgState}). Expected either Running or Initialized");
                        break;
                }
            });
        }

        /// <summary>
        /// Advances to Initialized only when the engine exists and InitializeEngine returns true.
        /// On failure the state stays Created so the next sign-in tries again. An engine object
        /// already created is reused by that retry, because PerformSecurityEngineSetup returns true
        /// when one exists.
        /// </summary>
        private void InternalInitializeSWG(string policyString)
        {
            if (_swgState != LifecycleState.Created)
            {
                Logger.Warn("Cannot initialize SWG. Unexpected state.");
                return;
            }
            if (!PerformSecurityEngineSetup(policyString))
            {
                Logger.Error("SWG: Failed to setup security engine");
                return;
            }
            // The null check and a false result both count as failure here.
            if (_securityEngine?.InitializeEngine() != true)
            {
                Logger.Error("Security engine initialization failed.");
                return;
            }

            _swgState = LifecycleState.Initialized;
        }

        /// <summary>
        /// Builds the FireflyService with the log level from the local config. When the config
        /// object is null, the level stays an empty string. A missing level becomes -1 and maps to
        /// null. Security events from the engine go through NotifyIfAllowed.
        /// </summary>
        private EngineHostBase CreateSecurityEngine()
        {
            Logger.Info("SWG: Creating Firefly security engine");

            // use SWG security engine log level from configuration
            string logLevel = string.Empty;
            if (_securityEngineLocalConfig != null)
            {
                var debugLevel = _securityEngineLocalConfig?.Firefly?.DebugLogsLevel;
                logLevel = MapDebugLevel(debugLevel ?? -1);
            }

            // Create Firefly security engine with logger
            var securityEngine = new FireflyService(
                _swgModule,
                _reporter,
                logLevel,
                _technicalEmailProvider,
                notification => NotifyIfAllowed(notification, "Security event"));

            return securityEngine;
        }

        /// <summary>
        /// Refuses to replace an existing engine and returns false. A constructor exception is
        /// logged and also gives false, leaving _securityEngine null.
        /// </summary>
        private bool CreateSwgSecurityEngine()
        {
            if (_securityEngine != null)
            {
                Logger.Error("SWG: Security Engine instance is already present. Cannot create a new instance");
                return false;
            }

            try
            {
                _securityEngine = CreateSecurityEngine();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "SWG: Unexpected exception inside security engine constructor");
            }

            return false;
        }

        /// <summary>
        /// Returns true at once when an engine exists, which makes the setup step repeatable across
        /// failed initialization attempts.
        /// </summary>
        private bool PerformSecurityEngineSetup(string policyString)
        {
            if (_securityEngine != null)
            {
                Logger.Info("Security engine is already configured");
                return true;
            }

            try
            {
                return CreateSwgSecurityEngine();
            }
            catch (Exception e)
            {
                Logger.Error(e, $"SWG: exception in internalCreateSecurityEngine");
            }

            return false;
        }

        /// <summary>
        /// Maps the app level 0 to 4 onto error, warn, info, debug and trace names. Any other
        /// value, for example -1 or 5, gives null, which callers log as the default.
        /// </summary>
        private static string MapDebugLevel(int appLogLevel)
        {
            return appLogLevel switch
            {
                0 => LogLevelNames.ErrorLevel,
                1 => LogLevelNames.WarnLevel,
                2 => LogLevelNames.InfoLevel,
                3 => LogLevelNames.DebugLevel,
                4 => LogLevelNames.TraceLevel,
                _ => null,
            };
        }

        /// <summary>
        /// Starts only from Initialized with an engine present. The start is reported before the
        /// native call; an exception there counts as a false result. On failure a validation failed
        /// event is sent and the state stays Initialized. On success HTTP rules, the network
        /// profile, QUIC rules and IPv6 blocking are applied in that order, and only then does the
        /// state become Running.
        /// </summary>
        private void InternalStartSWG(string userId, string tenantId, string policyString)
        {
            if (_swgState != LifecycleState.Initialized)
            {
                Logger.Warn("Inappropriate state. Cannot start SWG.");
                return;
            }

            Logger.Info("SWG: state is Initialized, proceeding with startup...");
            if (_securityEngine == null)
            {
                Logger.Error("SWG: _securityEngine is null, cannot start");
                return;
            }

            // Stays false when start throws, so an exception takes the same failure path as a
            // false return.
            bool result = false;

            try
            {
                //Report the start attempt
                _reporter.ReportEvent(ReportingEventV2.BuildSwgValidationStartEvent(DateTime.UtcNow));
                result = _securityEngine.start(userId, tenantId, policyString);
            }
            catch (Exception e)
            {
                Logger.Error(e, "SWG: Failed to start " + (_securityEngine?.GetEngineName() ?? "null") + " security engine");
            }

            // Engine name is read without ?. here, which is fine because the null case returned
            // above.
            Logger.Info($"SWG: {_securityEngine.GetEngineName()}: start returned {result}");

            if (!result)
            {
                Logger.Error($"SWG: Failed to start {_securityEngine.GetEngineName()} security engine. Aborting.");
                _reporter.ReportEvent(ReportingEventV2.BuildSwgValidationFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(SwgError.StartEngineFailed)));
                return;
            }

            Logger.Info($"SWG: Successfully started {_securityEngine.GetEngineName()} security engine with policy");
            // The steps after this are mirrored in reverse by StopSwgCoreAsync, which releases the
            // HTTP and QUIC rules and disables IPv6 blocking.
            NetfilterRuleManager.AcquireSwgHttpRules();
            StartNetworkProfile(policyString);
            NetfilterRuleManager.AcquireQuicRules();
            _ipv6NetBlocker?.Enable();
            // Set after all rules are in place, so a sign-in that sees Running refreshes rather
            // than starting again.
            _swgState = LifecycleState.Running;
            _reporter.ReportEvent(ReportingEventV2.BuildSwgValidationEndEvent(DateTime.UtcNow));
        }

        /// <summary>
        /// Refreshes only in Running with an engine present. A failed refresh keeps the state
        /// Running and reports a refresh failed event carrying the StartEngineFailed error. The
        /// network profile is refreshed only after the engine accepted the new policy.
        /// </summary>
        private void InternalRefreshSWG(string userId, string tenantId, string policyString)
        {
            if (_swgState != LifecycleState.Running)
            {
                Logger.Error($"SWG: Cannot refresh SWG due to invalid state. Expected {LifecycleState.Running}, Received {_swgState}");
                return;
            }
            if (_securityEngine == null)
            {
                Logger.Error("SWG: _securityEngine is null, cannot refresh policy");
                return;
            }

            var result = false;

            try
            {
                //Report the start attempt
                _reporter.ReportEvent(ReportingEventV2.BuildSwgRefreshStartEvent(DateTime.UtcNow));
                result = _securityEngine.Refresh(userId, tenantId, policyString);
            }
            catch (Exception e)
            {
                Logger.Error(e, "SWG: Failed to reresh " + (_securityEngine?.GetEngineName() ?? "null") + " security engine with policy");
            }

            Logger.Info($"SWG: {_securityEngine.GetEngineName()}: refresh returned {result}");

            if (!result)
            {
                Logger.Error($"SWG: Failed to refresh {_securityEngine.GetEngineName()} security engine. Aborting.");
                _reporter.ReportEvent(ReportingEventV2.BuildSwgRefreshFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(SwgError.StartEngineFailed)));
                return;
            }

            Logger.Info($"SWG: Successfully refreshed {_securityEngine.GetEngineName()} security engine with policy");
            RefreshNetworkProfile(policyString);
            _reporter.ReportEvent(ReportingEventV2.BuildSwgRefreshEndEvent(DateTime.UtcNow));
        }

        private async Task StopSwgOnBackgroundAsync()
        {
            // Moves the stop onto the thread pool. Callers still await its completion.
            await Task.Run(() => StopSwgCoreAsync());
        }

        private Task ShutdownEngineOnBackgroundAsync()
        {
            // Runs the final teardown on the thread pool: the network profile is uninitialized
            // before the engine is finalized.
            return Task.Run(() => ShutdownEngineAsync());
        }

        /// <summary>
        /// Waits for activation, then clears host rules, releases HTTP and QUIC rules, stops the
        /// network profile, stops the engine and disables IPv6 blocking. The engine object is kept,
        /// and the state returns to Initialized so a later enable can start it again. From Created
        /// the state is left alone.
        /// </summary>
        private async Task StopSwgCoreAsync()
        {
            await activationTCS.Task;
            Logger.Info($"SWG: StopSWG. state: {_swgState}");
            NetfilterRuleManager.ClearHostRules();
            NetfilterRuleManager.ReleaseSwgHttpRules();
            NetfilterRuleManager.ReleaseQuicRules();
            await StopNetworkProfileAsync();
            _securityEngine?.stop();
            _ipv6NetBlocker?.Disable();
            if (_swgState != LifecycleState.Created)
            {
                _swgState = LifecycleState.Initialized;
            }
        }

        private async Task ShutdownEngineAsync()
        {
            await activationTCS.Task;
            await UninitializeNetworkProfileAsync();
            // Null-conditional, so teardown of a never-created engine only uninitializes the
            // network profile.
            _securityEngine?.FinalizeEngine();
        }
        #endregion

        #region SplitTunneling State Machine

        /// <summary>
        /// Only valid from Created. A null manager or a false Initialize leaves the state in
        /// Created. On success DNS rules are acquired so that split tunneling can work on DNS
        /// traffic.
        /// </summary>
        private void _internalInitializeSplitTunneling()
        {
            if (_splitTunnelingState != LifecycleState.Created)
            {
                Logger.Warn("Cannot initialize SplitTunneling due to invalid state");
                return;
            }

            if (_splitTunneling?.Initialize() ?? false)
            {
                _splitTunnelingState = LifecycleState.Initialized;
                NetfilterRuleManager.AcquireSwgDnsRules();
            }
        }

        /// <summary>
        /// Public form of the Created-only initialization. A call after a successful initialization
        /// only logs a warning.
        /// </summary>
        public void RequestSplitTunnelingInit()
        {
            _internalInitializeSplitTunneling();
        }

        /// <summary>
        /// Pushes new settings and gateways to a running manager. Settings are serialized as
        /// indented JSON and gateways as their string form, so neither gateway may be null.
        /// Negative interface indexes are sent as null. Example: -1 gives null and 12 gives "12". A
        /// null manager counts as false.
        /// </summary>
        private bool _internalRefreshSplitTunneling(IPAddress physicalGateway,
                                                    IPAddress vpnGateway,
                                                    int physicalInterfaceIndex,
                                                    int vpnInterfaceIndex,
                                                    TunnelingSection settings)
        {
            if (_splitTunnelingState != LifecycleState.Running)
            {
                Logger.Error($"SWG: Cannot refresh split tunneling. Unexpected state. Expected: {LifecycleState.Running}, Received: {_splitTunnelingState}");
                return false;
            }

            var result = _splitTunneling?.RefreshRules(
                                    JsonConvert.SerializeObject(settings, Formatting.Indented),
                                    physicalGateway.ToString(),
                                    vpnGateway.ToString(),
                                    physicalInterfaceIndex >= 0 ? physicalInterfaceIndex.ToString() : null,
                                    vpnInterfaceIndex >= 0 ? vpnInterfaceIndex.ToString() : null) ?? false;
            Logger.Info($"SWG: ST: Refresh result: {result}");

            return result;
        }

        /// <summary>
        /// Same argument handling as the refresh. The state becomes Running only when the native
        /// start returns true; a false result keeps it Initialized so the next call tries a start
        /// again.
        /// </summary>
        private bool _internalStartSplitTunneling(IPAddress physicalGateway,
                                                  IPAddress vpnGateway,
                                                  int physicalInterfaceIndex,
                                                  int vpnInterfaceIndex,
                                                  TunnelingSection settings)
        {
            if (_splitTunnelingState != LifecycleState.Initialized)
            {
                Logger.Error($"SWG: Cannot start split tunneling. Unexpected state. Expected: {LifecycleState.Initialized}, Received: {_splitTunnelingState}");
                return false;
            }
            if (_splitTunneling == null)
            {
                Logger.Error("SWG: _splitTunneling is null, cannot start.");
                return false;
            }

            var result = _splitTunneling.start(JsonConvert.SerializeObject(settings, Formatting.Indented),
                                        physicalGateway.ToString(),
                                        vpnGateway.ToString(),
                                        physicalInterfaceIndex >= 0 ? physicalInterfaceIndex.ToString() : null,
                                        vpnInterfaceIndex >= 0 ? vpnInterfaceIndex.ToString() : null);
            Logger.Info($"SWG: ST: Start result: {result}");

            if (result)
            {
                _splitTunnelingState = LifecycleState.Running;
            }

            return result;
        }

        /// <summary>
        /// Only valid while Running. A successful stop returns the state to Initialized, and a
        /// failed stop leaves it Running.
        /// </summary>
        private void _internalStopSplitTunneling()
        {
            if (_splitTunnelingState != LifecycleState.Running)
            {
                Logger.Error($"SWG: Cannot stop split tunneling. Unexpected state. Expected: {LifecycleState.Running}, Received: {_splitTunnelingState}");
                return;
            }

            if (_splitTunneling == null)
            {
                Logger.Error("SWG: ST: _splitTunneling is null, cannot stop");
                return;
            }

            var result = _splitTunneling.stop();
            Logger.Info($"SWG: ST: Stop result: {result}");

            if (result)
            {
                _splitTunnelingState = LifecycleState.Initialized;
            }
        }

        /// <summary>
        /// Without the skip flag the list is returned unchanged. With it, only entries equal to
        /// sdpV2Address survive. Example: [S, P, F] with S as the SdpV2 address gives [S]. An empty
        /// SdpV2 setting was never added by the caller, so in that case the result is empty.
        /// </summary>
        internal static List<string> FilterInternalFqdnExclusions(
            List<string> exclusions,
            string sdpV2Address,
            ICollection<string> featureFlags)
        {
            const string skipInternalExclusionsFlagName = "ffKey.agent.split.tunneling.skip.internal.exclusions";
            if (featureFlags?.Contains(skipInternalExclusionsFlagName) != true)
            {
                return exclusions;
            }

            return exclusions.FindAll(e => e == sdpV2Address);
        }

        /// <summary>
        /// Adjusts the caller's settings object in place before any waiting: sets the updatable
        /// objects URL, clears the object ids when the feature flag is missing, and fills the
        /// internal FQDN exclusions. It then waits for activation, takes _stSemaphore, initializes
        /// if needed, and starts from Initialized or refreshes from Running. Any other state
        /// returns false.
        /// </summary>
        public async Task<bool> StartSplitTunnelingAsync(IPAddress physicalGateway,
                                                        IPAddress vpnGateway,
                                                        int physicalInterfaceIndex,
                                                        int vpnInterfaceIndex,
                                                        TunnelingSection settings)
        {
            if (settings == null)
            {
                Logger.Error("SWG: ST: SplitTunneling settings parameter is null");
                return false;
            }

            if (settings.SplitTunneling?.Attributes != null)
            {
                // Read from app settings each call, so a changed setting applies at the next start
                // or refresh.
                var updatableObjectsUrl = DorlaTor.Core.ConfigurationManager.AppSettings["UpdatableObjects.Address"];
                settings.SplitTunneling.Attributes.UpdatableObjectsUrl = updatableObjectsUrl;
                Logger.Info($"UpdatableObjectsUrl set to {updatableObjectsUrl}");
            }

            // A missing global config or flag list counts as the flag being off.
            if (_globalConfigManager?.GlobalConfig?.FeatureFlags?.Contains("ffKey.agent.updatable.objects.split.tunneling") != true)
            {
                if (settings.SplitTunneling?.Attributes?.UpdatableObjectIds != null)
                {
                    Logger.Info("Feature flag 'ffKey.agent.updatable.objects.split.tunneling' is missing. Clearing updatableObjectIds list.");
                    // Replaced by an empty array rather than null, so the serialized settings
                    // still carry the property.
                    settings.SplitTunneling.Attributes.UpdatableObjectIds = new string[0];
                }
            }

            if (settings.SplitTunneling?.Attributes != null)
            {
                // Built in order: the SdpV2 address, the AppIdb address, then the firefly internal
                // FQDNs. Empty settings are skipped.
                var internalFqdnExclusions = new List<string>();
                var sdpV2Address = DorlaTor.Core.ConfigurationManager.AppSettings["SdpV2.Address"];
                if (!string.IsNullOrEmpty(sdpV2Address)) internalFqdnExclusions.Add(sdpV2Address);
                var appIdBAddress = DorlaTor.Core.ConfigurationManager.AppSettings["AppIdb.Address"];
                if (!string.IsNullOrEmpty(appIdBAddress)) internalFqdnExclusions.Add(appIdBAddress);
                if (DorlaTor.Core.ConfigurationManager.FireflyInternalFqdns?.Count > 0)
                    internalFqdnExclusions.AddRange(DorlaTor.Core.ConfigurationManager.FireflyInternalFqdns);
                // The feature flag can narrow the list to the SdpV2 address alone, as described on
                // FilterInternalFqdnExclusions.
                internalFqdnExclusions = FilterInternalFqdnExclusions(
                    internalFqdnExclusions, sdpV2Address, _globalConfigManager?.GlobalConfig?.FeatureFlags);
                settings.SplitTunneling.Attributes.InternalFqdnExclusions = internalFqdnExclusions.ToArray();
                Logger.Info($"internalFqdnExclusions set to [{string.Join(", ", internalFqdnExclusions)}]");
            }

            bool result = false;
            // The settings were already changed above, so they keep those changes even when
            // activation has failed and this await throws.
            await activationTCS.Task;

            await _stSemaphore.WaitAsync();
            try
            {
                // Split tunneling is normally initialized during activation. This covers a manager
                // whose earlier Initialize call returned false.
                if (_splitTunnelingState == LifecycleState.Created)
                {
                    Logger.Warn("InternalInitializeSplitTunneling was triggered from StartSplitTunneling!");
                    _internalInitializeSplitTunneling();
                }

                // If the lazy initialization above failed, the state is still Created and neither
                // case runs, so the result stays false.
                switch (_splitTunnelingState)
                {
                    case LifecycleState.Initialized:
                        result = _internalStartSplitTunneling(
                                                            physicalGateway,
                                                            vpnGateway,
                                                            physicalInterfaceIndex,
                                                            vpnInterfaceIndex,
                                                            settings);
                        break;

                    case LifecycleState.Running:
                        result = _internalRefreshSplitTunneling(
                                                              physicalGateway,
                                                              vpnGateway,
                                                              physicalInterfaceIndex,
                                                              vpnInterfaceIndex,
                                                              settings);
                        break;
                }

                return result;
            }
            finally
            {
                _stSemaphore.Release();
            }
        }

        /// <summary>
        /// Waits for activation and the split tunneling lock, then stops. Outside Running the stop
        /// only logs.
        /// </summary>
        public async Task StopSplitTunnelingAsync()
        {
            await activationTCS.Task;
            await _stSemaphore.WaitAsync();
            try
            {
                _internalStopSplitTunneling();
            }
            finally
            {
                _stSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs for any state other than Created. _splitTunneling is non-null there, because the
        /// state only leaves Created after _splitTunneling.Initialize returned true. DNS rules
        /// acquired at initialization are released.
        /// </summary>
        internal void FinalizeSplitTunneling()
        {
            if (_splitTunnelingState != LifecycleState.Created)
            {
                Logger.Info("SWG: performing split tunneling finalize");
                _splitTunneling.Uninitialize();
                NetfilterRuleManager.ReleaseSwgDnsRules();
            }
        }

        #endregion

        #region Native Module
        /// <summary>
        /// Builds the general profile JSON sent to the module at registration and at every flag
        /// refresh. The two native flags map to certificate blocking and HTTP/2. Workers is set to
        /// 0. A missing debug level defaults to 2, so the log level becomes the info name.
        /// CreateSecurityEngine instead turns a missing level into null.
        /// </summary>
        private GeneralProfileSection BuildGeneralProfile(NativeFlags nativeFlags)
        {
            string certStoragePath = Path.Combine(_localCertStorage, "swg_cert_storage.dat");
            var profile = new GeneralProfileSection();
            var networkProfile = new NetworkProfile
            {
                CertificateSubject = SwgRootCertificate.ActiveSubject,
                NetDriver = DorlaTorProcess.NetfilterServiceName,
                Folder = _localCertStorage,
                Workers = 0,
                CertificatesStoragePath = certStoragePath,
                DeviceId = _installationId,
                TenantId = "BA2B293D-4AA8-432C-8EF7-377A1290EC2B",
                BlockInvalidCertificate = nativeFlags.IsBlockInvalidCertificate(),
                EnableHttp2 = nativeFlags.IsEnableHttp2()
            };
            var logOptions = new LogOptions
            {
                LogFolder = DorlaTorProcess.GetSvcLogAppDataDirectory(),
                LogFileName = "agent.swg.trace.log"
            };
            int? debugLevel = _securityEngineLocalConfig?.Firefly?.DebugLogsLevel;
            // Example: level 4 gives the trace name, no level gives 2 and the info name, and 9
            // gives null.
            logOptions.LogLevel = MapDebugLevel(debugLevel.GetValueOrDefault(2));
            networkProfile.Log = logOptions;
            profile.General = networkProfile;
            return profile;
        }

        /// <summary>
        /// async void started from the constructor. Each fatal step faults activationTCS and
        /// returns. The steps are: library init, module retrieval, ISwgModule2 query, and
        /// registration of the general profile. A failed debug log callback registration and a
        /// missing IOperationHost are only logged. activationTCS completes only after registration,
        /// certificate cleanup and split tunneling setup have all succeeded.
        /// </summary>
        private async void InitializeSwgAsync()
        {
            Logger.Info("SWG: starting initialization");
            // Everything else depends on the library, so a failure here faults activation before
            // any COM object is requested.
            int hResult = SwgNativeLibrary.InitializeLibrary();
            if (!COMHelper.SUCCEEDED(hResult))
            {
                activationTCS.TrySetException(new COMException($"Swg_InitializeLibrary failed. hResult = {hResult}", hResult));
                return;
            }

            _loggerCallback = new SwgEventHandler(_reporter);
            // Marshals the handler as an IComMessenger pointer. Failure only costs native debug
            // logs, so initialization continues.
            hResult = SwgNativeLibrary.RegisterDebugLogCallback(
                Marshal.GetComInterfaceForObject(_loggerCallback, typeof(IComMessenger), CustomQueryInterfaceMode.Allow));
            if (!COMHelper.SUCCEEDED(hResult))
            {
                Logger.Warn($"Failed to register debug log callback. hResult = {hResult}");
            }

            // Without the base module nothing else can be queried, so this failure is fatal.
            hResult = SwgNativeLibrary.GetModule(ref _swgModule);
            if (!COMHelper.SUCCEEDED(hResult))
            {
                activationTCS.TrySetException(new COMException("Swg_GetModule failed", hResult));
                return;
            }

            try
            {
                // SwgModule2 carries Register and RefreshConfiguration, so its absence faults
                // activation.
                _nativeModuleSwg = COMHelper.QueryInterface<SwgModule2>(_swgModule);
            }
            catch (COMException ex)
            {
                Logger.Warn(ex, "Failed to retrieve ISwgModule2");
                activationTCS.TrySetException(ex);
                return;
            }

            try
            {
                // The network profile is optional. When it is missing, every network profile step
                // is skipped through the null and initialized checks.
                _nativeNetworkProfile = COMHelper.QueryInterface<IOperationHost>(_swgModule);
            }
            catch (COMException ex)
            {
                Logger.Info(ex, "INetworkProfileModule not available; custom-port dispatch will be inactive");
                _nativeNetworkProfile = null;
            }

            // The certificate store folder named in the general profile has to exist before the
            // module is registered.
            if (!Directory.Exists(_localCertStorage))
            {
                Directory.CreateDirectory(_localCertStorage);
            }

            // Reads the flags through the refresher before registering, so the module starts with
            // the backend or stored values.
            var nativeFlags = await _nativeFlagsRefresher.ReadFlagsAsync();
            bool initialized = false;
            try
            {
                try
                {
                    // Register completes asynchronously through the sink. The awaited HRESULT
                    // decides success, and a failure is turned into a COMException so it takes the
                    // catch path below.
                    var completionSink = new ComCompletionSink();
                    Logger.Info($"SWG: initializing with HTTP/2 {nativeFlags.IsEnableHttp2()} and block invalid certificate {nativeFlags.IsBlockInvalidCertificate()} ({BackendSourceDiag()})");
                    var generalProfile = BuildGeneralProfile(nativeFlags);
                    nint cookie = 0;
                    _nativeModuleSwg.Register(JsonConvert.SerializeObject(generalProfile, Formatting.Indented), _loggerCallback, completionSink, ref cookie);
                    hResult = await completionSink.WaitForResultAsync();
                    if (!COMHelper.SUCCEEDED(hResult))
                    {
                        throw new COMException("Failed to initialize swg module", hResult);
                    }

                    // Only after a successful registration are superseded root certificates
                    // removed.
                    SwgRootCertificateCleaner.RemoveSupersededSwgCertificates();
                    // The split tunneling manager shares the same native module, and it is
                    // initialized before activation completes.
                    _splitTunneling = new SplitTunnelingManager(_swgModule);
                    _internalInitializeSplitTunneling();
                    // Failures inside are logged and swallowed, so a network profile problem does
                    // not block activation.
                    await InitializeNetworkProfileAsync();
                    initialized = true;
                }
                catch (COMException ex)
                {
                    // COM failures are reported as a traffic init_failed event and then fault
                    // activation.
                    _reporter.ReportEvent(ReportingEvent.BuildEvent("Traffic", "traffic|swg|init_failed")
                        .WithException(ex, "onSWGServiceErrorAppear", null));
                    activationTCS.TrySetException(ex);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to initialize SWG module. Unknown exception.");
                    _reporter.ReportEvent(ReportingEvent.BuildEvent("Traffic", "traffic|swg|init_failed")
                        .WithException(ex, "onSWGServiceErrorAppear", null));
                    activationTCS.TrySetException(ex);
                }
            }
            finally
            {
                // Runs whether initialization succeeded or not, so the refresher's gate is always
                // released.
                _nativeFlagsRefresher.ReleaseGate();
                if (initialized)
                {
                    // Reached only after every step in the try succeeded. Awaiting sign-ins and
                    // split tunneling calls then proceed.
                    activationTCS.SetResult();
                }
            }
        }

        /// <summary>
        /// Fire and forget. The refresher reads flags through GetNativeFlags and applies them
        /// through RefreshModuleConfigAsync.
        /// </summary>
        private void RefreshNativeFlags()
        {
            _nativeFlagsRefresher?.RefreshAsync();
        }

        /// <summary>
        /// Rebuilds the same general profile as registration, with the new flags, and sends it
        /// through RefreshConfiguration. It returns true only when the completion sink reports
        /// success, and false when the module is not yet available or any exception occurs.
        /// </summary>
        private async Task<bool> RefreshModuleConfigAsync(NativeFlags nativeFlags)
        {
            if (_nativeModuleSwg == null)
            {
                Logger.Warn("SwgModule2 is absent, cannot refresh module configuration");
                return false;
            }

            var generalProfile = BuildGeneralProfile(nativeFlags);
            var completionSink = new ComCompletionSink();
            try
            {
                nint cookie = 0;
                _nativeModuleSwg.RefreshConfiguration(JsonConvert.SerializeObject(generalProfile, Formatting.Indented), completionSink, ref cookie);
                int hResult = await completionSink.WaitForResultAsync();
                if (!COMHelper.SUCCEEDED(hResult))
                {
                    throw new COMException("Failed to refresh configuration of swg module", hResult);
                }

                return true;
            }
            catch (COMException ex)
            {
                Logger.Error(ex, $"Failed to refresh configuration. hResult = {ex.ErrorCode}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to refresh configuration. Unknown exception.");
            }

            return false;
        }
        #endregion

        #region Network Profile
        /// <summary>
        /// Calls StartOperation with an empty argument; the log text calls this step initialize.
        /// Only a successful HRESULT sets _networkProfileInitialized. Every failure is a warning
        /// and does not affect activation.
        /// </summary>
        private async Task InitializeNetworkProfileAsync()
        {
            if (_nativeNetworkProfile == null)
            {
                return;
            }

            try
            {
                var completionSink = new ComCompletionSink();
                nint cookie = 0;
                _nativeNetworkProfile.StartOperation(string.Empty, completionSink, ref cookie);
                int hResult = await completionSink.WaitForResultAsync();
                if (!COMHelper.SUCCEEDED(hResult))
                {
                    Logger.Warn($"NetworkProfileModule.initialize failed. hResult = {hResult}");
                    return;
                }

                _networkProfileInitialized = true;
                Logger.Info("NetworkProfileModule initialized");
            }
            catch (COMException ex)
            {
                Logger.Warn(ex, $"NetworkProfileModule initialization failed. hResult = {ex.ErrorCode}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "NetworkProfileModule initialization failed");
            }
        }

        /// <summary>
        /// Sends the full policy to ReconnectOperation; the log text calls this start. It is
        /// skipped when the profile is not initialized or the policy is empty. The caller is
        /// synchronous, so it blocks on the completion sink. The logged networkProfile check is a
        /// plain substring search of the policy text.
        /// </summary>
        private void StartNetworkProfile(string policyString)
        {
            if (!_networkProfileInitialized || string.IsNullOrEmpty(policyString))
            {
                return;
            }

            Logger.Info($"NetworkProfileModule.start: policy length={policyString.Length}, " +
                        $"hasNetworkProfileAtRoot={policyString.Contains("\"networkProfile\":")}");
            try
            {
                var completionSink = new ComCompletionSink();
                nint cookie = 0;
                _nativeNetworkProfile.ReconnectOperation(policyString, completionSink, ref cookie);
                int hResult = completionSink.WaitForResultAsync().GetAwaiter().GetResult();
                if (!COMHelper.SUCCEEDED(hResult))
                {
                    Logger.Warn($"NetworkProfileModule.start failed. hResult = {hResult}");
                }
            }
            catch (COMException ex)
            {
                Logger.Warn(ex, $"NetworkProfileModule start failed. hResult = {ex.ErrorCode}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "NetworkProfileModule start failed");
            }
        }

        /// <summary>
        /// Same pattern as StartNetworkProfile, but with UpdateOperation, which the log text calls
        /// refresh. Called only after a successful engine refresh.
        /// </summary>
        private void RefreshNetworkProfile(string policyString)
        {
            if (!_networkProfileInitialized || string.IsNullOrEmpty(policyString))
            {
                return;
            }

            Logger.Info($"NetworkProfileModule.refresh: policy length={policyString.Length}, " +
                        $"hasNetworkProfileAtRoot={policyString.Contains("\"networkProfile\":")}");
            try
            {
                var completionSink = new ComCompletionSink();
                nint cookie = 0;
                _nativeNetworkProfile.UpdateOperation(policyString, completionSink, ref cookie);
                int hResult = completionSink.WaitForResultAsync().GetAwaiter().GetResult();
                if (!COMHelper.SUCCEEDED(hResult))
                {
                    Logger.Warn($"NetworkProfileModule.refresh failed. hResult = {hResult}");
                }
            }
            catch (COMException ex)
            {
                Logger.Warn(ex, $"NetworkProfileModule refresh failed. hResult = {ex.ErrorCode}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "NetworkProfileModule refresh failed");
            }
        }

        /// <summary>
        /// Calls Stop with an empty argument during SWG stop. The profile stays initialized so that
        /// a later start can reuse it.
        /// </summary>
        private async Task StopNetworkProfileAsync()
        {
            if (!_networkProfileInitialized)
            {
                return;
            }

            try
            {
                var completionSink = new ComCompletionSink();
                nint cookie = 0;
                _nativeNetworkProfile.Stop(string.Empty, completionSink, ref cookie);
                int hResult = await completionSink.WaitForResultAsync();
                if (!COMHelper.SUCCEEDED(hResult))
                {
                    Logger.Warn($"NetworkProfileModule.stop failed. hResult = {hResult}");
                }
            }
            catch (COMException ex)
            {
                Logger.Warn(ex, $"NetworkProfileModule stop failed. hResult = {ex.ErrorCode}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "NetworkProfileModule stop failed");
            }
        }

        /// <summary>
        /// Calls ConnectOperation, which the log text calls uninitialize. The flag is cleared in
        /// finally even when the call fails, so later start, refresh and stop calls become no-ops.
        /// </summary>
        private async Task UninitializeNetworkProfileAsync()
        {
            if (!_networkProfileInitialized)
            {
                return;
            }

            try
            {
                try
                {
                    var completionSink = new ComCompletionSink();
                    nint cookie = 0;
                    _nativeNetworkProfile.ConnectOperation(string.Empty, completionSink, ref cookie);
                    int hResult = await completionSink.WaitForResultAsync();
                    if (!COMHelper.SUCCEEDED(hResult))
                    {
                        Logger.Warn($"NetworkProfileModule.uninitialize failed. hResult = {hResult}");
                    }
                }
                catch (COMException ex)
                {
                    Logger.Warn(ex, $"NetworkProfileModule uninitialize failed. hResult = {ex.ErrorCode}");
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "NetworkProfileModule uninitialize failed");
                }
            }
            finally
            {
                _networkProfileInitialized = false;
            }
        }
        #endregion

        /// <summary>
        /// Disposes the config watcher first so no log level change reaches the engine during
        /// teardown. It then stops SWG while holding _stateLock, so no sign-in changes state at the
        /// same time, and finally stops split tunneling. If initialization failed, the activation
        /// awaits inside the stops rethrow that exception.
        /// </summary>
        public async Task ShutdownAsync()
        {
            try
            {
                if (_configFileWatcher != null)
                {
                    _configFileWatcher.EnableRaisingEvents = false;
                    _configFileWatcher.Changed -= _onWatchedFireflyConfigChanged;
                    _configFileWatcher.Dispose();
                    _configFileWatcher = null;
                    Logger.Info("SWG: Config file watcher disposed");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SWG: Error disposing config file watcher");
            }

            // Held across the whole background stop, so a sign-in queued behind it sees the
            // stopped state.
            _stateLock.Wait();
            try
            {
                await StopSwgOnBackgroundAsync();
            }
            finally
            {
                _stateLock.Release();
            }

            // Done after the lock has been released. Split tunneling has its own semaphore.
            await StopSplitTunnelingAsync();
        }

        #region Policy Update
        /// <summary>
        /// False when the cached policy is missing, unparseable or has no Status, because
        /// GetPolicyConfig then returns a disabled policy.
        /// </summary>
        public bool IsSwgEnabledInPolicy()
        {
            return GetPolicyConfig().Status?.Enabled ?? false;
        }

        /// <summary>
        /// Gets the cached SWG policy configuration.
        /// </summary>
        /// <returns>The SWG policy configuration, or a disabled policy if not available.</returns>
        private SwgOnUpdateMessageContent GetPolicyConfig()
        {
            string policyString = null;
            try
            {
                // Reads the SWG policy cached by the configuration manager; nothing is fetched
                // from the network here.
                policyString = _configurationManager.GetConfiguration(
                    CMConfigurationSource.Swg);

                if (!string.IsNullOrEmpty(policyString))
                {
                    // A parsed config without Status counts as unusable and falls through to the
                    // disabled default.
                    var config = JsonConvert.DeserializeObject<SwgOnUpdateMessageContent>(policyString);
                    if (config?.Status != null)
                        return config;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SWG: Failed to parse cached SWG config; returning disabled policy");
            }

            // Reached for an empty string, a parse exception or a missing Status alike.
            Logger.Warn("SWG: Failed to get SWG configuration, returning disabled policy");

            return new SwgOnUpdateMessageContent
            {
                Status = new SwgStatus { Enabled = false },
                SwgPolicy = string.Empty
            };
        }

        /// <summary>
        /// Refreshes tokens if they are expired, then asks the web API client for SWG rules with
        /// the session's access token. The returned JSON's Data member is given back as a string.
        /// Any failure, including a missing session or device context, is logged and returns an
        /// empty string.
        /// </summary>
        public string FetchSwgPolicyFromCloud(string tenantId, string deviceId, string dnsServer)
        {
            try
            {
                _deviceContext.CheckAndRefreshTokensIfExpired();
                string accessToken = _deviceContext.SdpSession?.AccessToken;
                var policy = DorlaTor.Core.WebApiInterface.WebApi.NewSmbWebApiClient(null).GetSwgRules(accessToken, tenantId, deviceId, dnsServer);
                return JsonConvert.DeserializeObject<DataPayload>(policy).Data.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SWG: Failed to fetch SWG policy from cloud");
                return string.Empty;
            }
        }
        #endregion
    }
}
