/*
 * Manages a native COM module and two features built on it: a security engine that is started and
 * refreshed with a policy, and split tunneling driven by gateway and interface settings. The
 * constructor loads the local JSON engine config, watches that file for changes, hands a
 * trusted-network handler to the proxy monitor and starts InitializeModule in the background.
 * Every public start or stop path awaits moduleInitialized before it touches the module. swgState
 * and splitTunnelingState each move through Discovered, Initialized and Running, and each has its
 * own SemaphoreSlim. A policy comes from the caller or from RetrievePolicy and flows into the
 * engine's start or refresh, with the cached policy as a fallback; user notifications from the
 * module or the engine reach listeners added without locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.BindingVariablesProviders;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Fwo;
using DorlaTor.Core.Fwo.Serializables;
using DorlaTor.Core.Ipc;
using DorlaTor.Core.Ipc.Interfaces;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Models;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WindowsServiceUtils;

namespace SwgEngine
{
    public class SwgManager
    {
        /// <summary>
        /// Wait between malware protection start attempts, in milliseconds, passed to Task.Delay:
        /// 120000 ms is two minutes per retry.
        /// </summary>
        private static readonly int MalwareProtectionRetryDelay = 120000;
        private static readonly global::NLog.Logger Log = LogManager.GetCurrentClassLogger();

        public delegate void UserNotificationHandler(UserNotification args);

        /// <summary>
        /// Multicast delegate holding every listener. Only the compare-and-swap loops below write
        /// it, so concurrent adds and removes do not overwrite each other; OnUserNotification reads
        /// it once per notification.
        /// </summary>
        private UserNotificationHandler userNotificationHandlers;

        /// <summary>
        /// Builds the combined delegate from a snapshot and publishes it only if the field still
        /// holds that snapshot. If another thread changed the field first, CompareExchange returns
        /// the newer value and the loop retries with it. Adding the same handler twice registers it
        /// twice, because Delegate.Combine appends.
        /// </summary>
        public void AddUserNotificationListener(UserNotificationHandler handler)
        {
            UserNotificationHandler current = userNotificationHandlers;
            UserNotificationHandler previous;
            do
            {
                previous = current;
                UserNotificationHandler combined =
                    (UserNotificationHandler)Delegate.Combine(previous, handler);
                current =
                    Interlocked.CompareExchange(ref userNotificationHandlers, combined, previous);
            } while ((object)current != previous);
        }

        /// <summary>
        /// Mirrors the add loop. Delegate.Remove drops the last occurrence of the handler. Removing
        /// a handler that was never added leaves the field unchanged, and removing the only handler
        /// leaves null, which OnUserNotification tolerates through ?.Invoke.
        /// </summary>
        public void RemoveUserNotificationListener(UserNotificationHandler handler)
        {
            UserNotificationHandler current = userNotificationHandlers;
            UserNotificationHandler previous;
            do
            {
                previous = current;
                UserNotificationHandler remaining =
                    (UserNotificationHandler)Delegate.Remove(previous, handler);
                current =
                    Interlocked.CompareExchange(ref userNotificationHandlers, remaining, previous);
            } while ((object)current != previous);
        }

        /// <summary>
        /// Completed only at the end of a successful InitializeModule. StartSwgAsync,
        /// StartSwgFeaturesAsync, StopSwgAsync, UpdateSplitTunnelingAsync and
        /// StopSplitTunnelingAsync all await it, so none of them runs before the module, malware
        /// protection and split tunneling objects exist.
        /// </summary>
        private TaskCompletionSource moduleInitialized = new TaskCompletionSource();

        /// <summary>
        /// A count of 1 makes this an async mutex around swgState changes in StartSwgAsync and the
        /// stop inside ShutdownAsync.
        /// </summary>
        private readonly SemaphoreSlim swgLock = new SemaphoreSlim(1);

        /// <summary>
        /// The same mutex role for splitTunnelingState in UpdateSplitTunnelingAsync and
        /// StopSplitTunnelingAsync.
        /// </summary>
        private readonly SemaphoreSlim splitTunnelingLock = new SemaphoreSlim(1);

        /// <summary>
        /// Keeps the cancel-and-replace of updateCancellation in UpdateSwgState atomic, so two
        /// concurrent updates cannot both keep a live token.
        /// </summary>
        private readonly object updateSync = new object();

        /// <summary>
        /// Token of the newest UpdateSwgState request. Cancelling it lets a newer request drop an
        /// older StartSwgAsync that is still waiting on swgLock.
        /// </summary>
        private CancellationTokenSource updateCancellation = new CancellationTokenSource();

        private const string SecurityEngineConfigFileName = "swgSecurityEngineConfig.json";

        /// <summary>
        /// Path in the app data directory. It is read in the constructor and read again each time
        /// the watcher reports a change.
        /// </summary>
        private static readonly string SecurityEngineConfigPath =
            Path.Combine(DorlaTorProcess.GetAppDataDirectory(), SecurityEngineConfigFileName);

        /// <summary>
        /// Filled by reference in InitializeModule and null before that; passed to both engine
        /// constructors, malware protection and split tunneling.
        /// </summary>
        private EOaewH1pPYupjq7uuhI.jlehZr6zKfs1wNIJtLr swgModule;

        /// <summary>
        /// A second interface obtained from swgModule with QueryInterface. It carries module
        /// initialization and the later configuration refresh.
        /// </summary>
        private IVAgiZ1r7RHS7yoj0hk.ayypw41jFS3q2didFCQ swgModule2;

        /// <summary>
        /// Holds the module's temp files and the certificate storage file named in
        /// BuildTenantConfiguration; created in InitializeModule if it is missing.
        /// </summary>
        private string tempDirectory = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), "temp");

        private string installationId;

        /// <summary>
        /// Empty until the first UpdateTenant call; see UpdateTenant for when a change triggers a
        /// refresh.
        /// </summary>
        private string currentTenantId = string.Empty;

        private HKnXDoUBe3ggalCjurs.FirewallRuleSet firewallRules = new HKnXDoUBe3ggalCjurs.FirewallRuleSet();

        /// <summary>
        /// Moved to Initialized by InitializeSwg, to Running by StartSwgFeatures, and back to
        /// Initialized by StopSwgAsync.
        /// </summary>
        private Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5 swgState;

        /// <summary>
        /// Moved by InternalInitializeSplitTunneling (to Initialized), StartSplitTunneling (to
        /// Running) and InternalStopSplitTunneling (back to Initialized).
        /// </summary>
        private Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5 splitTunnelingState;

        /// <summary>
        /// Holding this object in a field keeps it reachable while native code holds the COM
        /// interface pointer made from it in InitializeModule.
        /// </summary>
        private vK0OXXTdEOPUKyLiD2i.QB52AOTN9Cnh4U15oE1 moduleCallback;

        private readonly xEMf5DrW0ei0VyweGkU.IDeviceContextAdapter deviceContext;

        /// <summary>
        /// Records, per engine type, whether malware protection started. MonitorMalwareProtection
        /// reads it to decide whether a retry loop is needed.
        /// </summary>
        private rejdmCCrAueEbu6T2NV.TpTcIuCjZMaYOv2C5oU featureStatus = new rejdmCCrAueEbu6T2NV.TpTcIuCjZMaYOv2C5oU();

        /// <summary>
        /// Created fresh in MonitorMalwareProtection before each retry loop and cancelled by
        /// StopMalwareProtectionRetryAsync.
        /// </summary>
        private CancellationTokenSource malwareRetryCancellation;

        /// <summary>
        /// Set when the retry loop exits, so a stopper can await the loop's end before stopping
        /// protection.
        /// </summary>
        private TaskCompletionSource malwareRetryCompletion;

        /// <summary>
        /// True while a retry loop runs. It keeps MonitorMalwareProtection from starting a second
        /// loop and lets a stop return at once when no loop runs.
        /// </summary>
        private bool malwareRetryRunning;

        private readonly SwgConfigManager swgConfigManager;

        private readonly GlobalConfigManager globalConfigManager;

        private readonly zH54oXjaxfuE3HSwhA1S.SessionTimer sessionTimer;

        private readonly EventReporting.YarkonEventReporter eventSink;

        /// <summary>
        /// May be null. Every use goes through ?., so the two blocker calls are simply skipped.
        /// </summary>
        private readonly xJAgEHPplDyxWJVHAgV.IAccountStore ipv6NetComponentBlocker;

        private readonly SdpChannel sdpChannel;

        private List<IPAddress> ipAddresses = new List<IPAddress>();

        private readonly PkWrnbac2OCcRZqWOci.ProxyMonitor proxyMonitor;

        /// <summary>
        /// Replaced by OnConfigFileChanged only when the log level changes; its level sets the
        /// Firefly engine's log level when that engine is created.
        /// </summary>
        private HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf localEngineConfig = new HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf();

        /// <summary>
        /// Kept so ShutdownAsync can detach the handler and dispose the watcher; stays null if
        /// setup failed.
        /// </summary>
        private FileSystemWatcher configWatcher;

        /// <summary>
        /// Null until ResolveSecurityEngineType runs. After that it is never re-resolved, so the
        /// first policy seen picks the engine type for this manager's lifetime.
        /// </summary>
        private HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT? securityEngineType;

        private BIZO018ZWcSvvw5KwFv.mulJOc8OegOQaZs68I5 malwareProtection;

        /// <summary>
        /// Created at most once by CreateSecurityEngine and kept across stop and start. Later
        /// starts reuse it.
        /// </summary>
        private KP5FlG61qwxVD8suUF8.ykKqEI66lrLbxEHqDqy securityEngine;

        private drcCdkTPMhDTgH3xhHq.hRxeeQTtgpKJftoJRou splitTunneling;

        /// <summary>
        /// Set only by the trusted-network handler: true when that handler is called with enable
        /// false.
        /// </summary>
        private bool swgDisabled = false;

        public bool IsSwgDisabled()
        {
            return swgDisabled;
        }

        /// <summary>
        /// Gets the current state of the SWG.
        /// </summary>
        public Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5 GetSwgState()
        {
            return swgState;
        }

        /// <summary>
        /// Construction returns before the module is ready, because InitializeModule runs on the
        /// thread pool and callers synchronize through moduleInitialized. proxyMonitor must be
        /// non-null because it is dereferenced here; deviceContext may be null here, though later
        /// calls dereference it.
        /// </summary>
        public SwgManager(xEMf5DrW0ei0VyweGkU.IDeviceContextAdapter deviceContext,
            SdpChannel sdpChannel, GlobalConfigManager globalConfigManager, SwgConfigManager configManager, zH54oXjaxfuE3HSwhA1S.SessionTimer sessionTimer, EventReporting.YarkonEventReporter eventSink, PkWrnbac2OCcRZqWOci.ProxyMonitor proxyMonitor, xJAgEHPplDyxWJVHAgV.IAccountStore ipv6NetComponentBlocker = null)
        {
            this.deviceContext = deviceContext;
            this.sdpChannel = sdpChannel;
            installationId = deviceContext != null ? deviceContext.InstallationId : null;
            swgConfigManager = configManager;
            this.globalConfigManager = globalConfigManager;
            this.sessionTimer = sessionTimer;

            if (ipv6NetComponentBlocker == null)
            {
                Log.Info("IPv6 Component blocker is not valid");
            }

            this.ipv6NetComponentBlocker = ipv6NetComponentBlocker;
            this.eventSink = eventSink;
            this.proxyMonitor = proxyMonitor;
            // Passes OnTrustedNetworkStatusChanged to the proxy monitor. That handler turns each
            // call into an UpdateSwgState request and a reporting event.
            this.proxyMonitor.sYma0mLdpU(OnTrustedNetworkStatusChanged);

            localEngineConfig = LoadLocalSecurityEngineConfig(SecurityEngineConfigPath);
            // Serialization here is only for the log line. A failure is logged and does not stop
            // construction.
            try
            {
                string value = JsonConvert.SerializeObject(localEngineConfig, Formatting.Indented);
                Log.Info("SWG: Local security engine configuration: " + value);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "SWG: Failed to serialize local security engine configuration");
            }

            SetupConfigFileWatcher();
            // InitializeModule returns void, so this task does not track its completion. Readiness
            // is signalled only through moduleInitialized.
            Task.Run(() => InitializeModule());
        }

        /// <summary>
        /// Leaves every dependency null and never starts module initialization. moduleInitialized
        /// therefore never completes, and any method that awaits it keeps waiting.
        /// </summary>
        public SwgManager()
        {
        }

        private void OnTrustedNetworkStatusChanged(bool enable, string userId, string tenantId, string installationId)
        {
            // UpdateSwgState returns before the start or stop runs, so the success flag in the
            // event comes from the troubleshooting switch and not from the outcome of the update.
            Log.Trace($"Update SWG state based on new TN status. Enable:{enable} UserId:{userId} tenantId:{tenantId} installationId:{installationId}");
            swgDisabled = !enable;
            // Passing a null policy makes StartSwgFeaturesAsync fetch the policy through
            // RetrievePolicy.
            UpdateSwgState(enable, userId, tenantId, installationId, null);
            if (Troubleshooting.OnpForceSwgError())
            {
                eventSink.ReportEvent(ReportingEvent.BuildOnpSwgStatusChangeOnTrustedNetworkEvent(enable, false, "Error simulated by troubleshooting opttion", "wired_network"));
            }
            else
            {
                eventSink.ReportEvent(ReportingEvent.BuildOnpSwgStatusChangeOnTrustedNetworkEvent(enable, true, "", "wired_network"));
            }
        }

        /// <summary>
        /// Notifies change of SWG resource state.
        /// </summary>
        public void UpdateSwgState(bool enable, string userId, string tenantId, string installationId, string policy = null)
        {
            Log.Info($"UpdateSwgState: enable = {enable}, userId = {userId}, tenantId = {tenantId}");
            // StartSwgAsync is not awaited, so this returns at once. A later call cancels the
            // token of an earlier call that is still waiting for swgLock; the token is only
            // observed by that wait, so a call already holding the lock runs to the end.
            lock (updateSync)
            {
                try
                {
                    // Cancel can throw when a registered callback throws. Swallowing the exception
                    // still lets the replacement token below be created.
                    updateCancellation.Cancel();
                }
                catch
                {
                }

                updateCancellation = new CancellationTokenSource();
                StartSwgAsync(enable, userId, tenantId, installationId, updateCancellation.Token, policy);
            }
        }

        /// <summary>
        /// Loads the config through FileStorage. If the file did not exist, whatever Load returned
        /// is written out, so the watcher and a user have a file to edit. Any exception returns the
        /// in-code default, which is not written to disk.
        /// </summary>
        private static HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf LoadLocalSecurityEngineConfig(string filePath)
        {
            try
            {
                FileStorage<HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf> fileStorage = FileStorage<HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf>.ForFile(filePath);
                HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf config = fileStorage.Load();
                if (!File.Exists(filePath))
                {
                    fileStorage.Save(config);
                    Log.Info("SWG: Created default security engine local configuration at: " + filePath);
                }

                return config;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to load local security engine configuration");
                return CreateDefaultSecurityLocalEngineConfig();
            }
        }

        private static HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf CreateDefaultSecurityLocalEngineConfig()
        {
            // Fallback used when loading fails: debug log level 2, which
            // MapDebugLogLevelToFireflyLogLevel maps to its entry for 2.
            return new HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf
            {
                MEtCCJRr9u = new SUWVeBCg5F2wQvFEY1a.IcUVI8Cl79wpDhfgcnf
                {
                    dwpCb4EsWH = 2
                }
            };
        }

        /// <summary>
        /// Watches only the config file, for size and last-write changes. FileSystemWatcher throws
        /// if the directory is missing, so the directory is created first. On failure configWatcher
        /// stays null and live reload never happens.
        /// </summary>
        private void SetupConfigFileWatcher()
        {
            try
            {
                string directoryName = Path.GetDirectoryName(SecurityEngineConfigPath);
                string fileName = Path.GetFileName(SecurityEngineConfigPath);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                configWatcher = new FileSystemWatcher(directoryName, fileName)
                {
                    NotifyFilter = (NotifyFilters.Size | NotifyFilters.LastWrite),
                    EnableRaisingEvents = true
                };
                // Changed is raised on a thread-pool thread, and one save can raise it more than
                // once. The log-level comparison in OnConfigFileChanged turns the repeated events
                // into no-ops.
                configWatcher.Changed += OnConfigFileChanged;
                Log.Info("SWG: File watcher set up for: " + SecurityEngineConfigPath);
            }
            catch (Exception e)
            {
                Log.Warn(e, "SWG: Failed to set up config file watcher");
            }
        }

        /// <summary>
        /// Only the debug log level is acted on. If the level is unchanged, the method returns
        /// before storing the new config, so edits to other fields are not kept. Example: the
        /// stored level is 2 and the file now says 4, so the change is logged, localEngineConfig is
        /// replaced, 4 is mapped for the log, and a request carrying 4 is sent to the engine.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            try
            {
                if (File.Exists(SecurityEngineConfigPath))
                {
                    HEAceCC8Kl6RDbkfiPZ.zEgkI8CTK6VivhIY6mf newConfig = LoadLocalSecurityEngineConfig(SecurityEngineConfigPath);
                    // Guards against a null result from the storage load, which would otherwise
                    // replace the stored config.
                    if (newConfig == null)
                    {
                        Log.Warn("SWG: Loaded new configuration is null, ignoring change");
                        return;
                    }

                    // Nullable ints compare equal when both are null, so a file that lacks the
                    // level before and after counts as unchanged.
                    int? previousLogLevel = localEngineConfig?.MEtCCJRr9u?.dwpCb4EsWH;
                    int? newLogLevel = newConfig?.MEtCCJRr9u?.dwpCb4EsWH;
                    if (previousLogLevel == newLogLevel)
                    {
                        Log.Info("SWG: Log level was not changed");
                        return;
                    }

                    Log.Info($"SWG: Configuration file changed - Debug log level updated from {previousLogLevel} to {newLogLevel}");
                    // Stored before the engine check, so an engine created later still picks up
                    // this level in CreateFireflySecurityEngine.
                    localEngineConfig = newConfig;
                    if (securityEngine == null)
                    {
                        Log.Error("SWG: _securityEngine is null, cannot refresh policy");
                        return;
                    }

                    // The mapped name is only logged here. A level outside 0..4, or -1 when the
                    // level is missing, maps to null and is logged as the default.
                    string text = MapDebugLogLevelToFireflyLogLevel(newLogLevel ?? (-1));
                    Log.Info("SWG: Firefly log level mapped to: " + (text ?? "default (INFO)"));
                    // The engine receives the raw number, -1 when the level is missing, and not
                    // the mapped name.
                    d<g<int>> request = new d<g<int>>(new g<int>(newLogLevel ?? (-1)));
                    try
                    {
                        securityEngine.xlYjTE5ZwDK(JsonConvert.SerializeObject(request, Formatting.Indented));
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "SWG: Failed to updateConfiguration " + (securityEngine?.UFIjT4dQAgp() ?? "null") + " ");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "SWG: Error processing config file change");
            }
        }

        /// <summary>
        /// The first tenant is only recorded. A later, different value triggers
        /// RefreshModuleConfiguration. Example: "" then "A" records A; "B" refreshes; "" refreshes
        /// and clears the field; "C" is then recorded without a refresh.
        /// </summary>
        private void UpdateTenant(string strTenantId)
        {
            if (currentTenantId.IsNullOrEmpty())
            {
                currentTenantId = strTenantId;
                return;
            }

            if (strTenantId != currentTenantId)
            {
                currentTenantId = strTenantId;
                // RefreshModuleConfiguration is async void, so this returns at its first await and
                // the refresh finishes in the background, possibly after swgLock is released.
                RefreshModuleConfiguration();
            }
        }

        /// <summary>
        /// Cases: Discovered or Initialized with enable starts the features, and a disable there
        /// only logs a warning. Running with enable refreshes through the same start method, and
        /// Running with disable saves a disabled config and stops. Any other state does nothing.
        /// Waiting for moduleInitialized cannot be cancelled; only the lock wait can.
        /// </summary>
        public async Task StartSwgAsync(bool enable, string userId, string tenantId, string installationId, CancellationToken ct, string policy = null)
        {
            await moduleInitialized.Task;
            // Kept outside the try, so a cancelled wait throws before the finally and never
            // releases a lock it did not take.
            await swgLock.WaitAsync(ct);
            try
            {
                UpdateTenant(tenantId);
                switch (swgState)
                {
                    case Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Discovered:
                    case Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized:
                        if (enable)
                        {
                            await StartSwgFeaturesAsync(userId, tenantId, installationId, policy);
                        }
                        else
                        {
                            Log.Warn($"SWG: Cannot disable SWG because of unexpected state: {swgState}");
                        }

                        break;
                    case Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running:
                        if (enable)
                        {
                            Log.Info($"SWG: Refreshing SWG rules because of state={swgState}");
                            await StartSwgFeaturesAsync(userId, tenantId, installationId, policy);
                        }
                        else
                        {
                            Log.Info($"SWG: Stopping SWG because of state={swgState}, enableFlag = {enable}");
                            // The config object sets only IsEnabled = false. It is saved before
                            // the engine is stopped.
                            swgConfigManager.SaveConfig(deviceContext.UserSid, new SwgConfig
                            {
                                IsEnabled = false
                            });
                            await StopSwgAsync();
                        }

                        break;
                }
            }
            finally
            {
                swgLock.Release();
            }
        }

        /// <summary>
        /// State becomes Initialized only if the engine is set up and its initialization returns
        /// true. Any failure leaves Discovered, so the next start tries again; an engine created on
        /// the failed pass is reused, and only its initialization is retried.
        /// </summary>
        private void InitializeSwg(string policy)
        {
            if (swgState != Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Discovered)
            {
                Log.Error("Cannot initialize SWG. Unexpected state.");
                return;
            }

            if (!SetupSecurityEngine(policy))
            {
                Log.Error("SWG: Failed to setup security engine");
                return;
            }

            // With ?. and != true, a missing engine and a false result count as the same failure.
            if (securityEngine?.ExNjT5GZLH1() != true)
            {
                Log.Error("Security engine initialization failed.");
                return;
            }

            swgState = Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized;
        }

        /// <summary>
        /// The Conditional attribute removes every call site unless EVBEZO_MALWARE_PROTECTION is
        /// defined, and the arguments at those sites are not evaluated either. The same holds for
        /// the other methods marked this way.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void CheckMalwareProtectionInitialized()
        {
            // Holds only when malwareProtection exists and its check returns true.
            if (malwareProtection?.tkM84VPDy0() != true)
            {
                Log.Error("Malware protection initialization failed");
            }
        }

        /// <summary>
        /// Gets the module, event sink, global config, device context and session timer. Unlike the
        /// Firefly engine it gets no log level and no notification callback.
        /// </summary>
        private KP5FlG61qwxVD8suUF8.ykKqEI66lrLbxEHqDqy CreateP81SecurityEngine()
        {
            Log.Info("SWG: Creating EVBEZO security engine");
            return new IRfffX6l84dWiu5PUFg.Jn2IXI6WLa1WlO13Uvi(swgModule, eventSink, globalConfigManager, deviceContext, sessionTimer);
        }

        /// <summary>
        /// The log level is an empty string when no local config is loaded, and null when the
        /// configured level is outside 0..4. Example: level 3 gives the map's entry for 3. The
        /// callback routes engine notifications through OnUserNotification to the listeners.
        /// </summary>
        private KP5FlG61qwxVD8suUF8.ykKqEI66lrLbxEHqDqy CreateFireflySecurityEngine()
        {
            Log.Info("SWG: Creating Firefly security engine");
            string logLevel = string.Empty;
            if (localEngineConfig != null)
            {
                int? debugLogLevel = localEngineConfig?.MEtCCJRr9u?.dwpCb4EsWH;
                logLevel = MapDebugLogLevelToFireflyLogLevel(debugLogLevel ?? (-1));
            }

            Action<UserNotification> callback = OnUserNotification;
            return new Krgyj2CVt4S1EJxZxum.isuscSC72E2OPO4NaCW(swgModule, eventSink, logLevel, sessionTimer, callback);
        }

        /// <summary>
        /// Called only from CreateSecurityEngine for the Firefly type. It invokes a static member,
        /// so it needs no malwareProtection instance.
        /// </summary>
        private void PrepareMalwareProtection()
        {
            BIZO018ZWcSvvw5KwFv.mulJOc8OegOQaZs68I5.fwJ8E204En();
        }

        /// <summary>
        /// Refuses to replace an existing engine, so there is at most one per manager. A null type
        /// or an enum value without a case falls through to the error log and returns false, as
        /// does an exception thrown by either constructor.
        /// </summary>
        private bool CreateSecurityEngine(HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT? securityEngineType)
        {
            if (securityEngine != null)
            {
                Log.Error($"SWG: Security Engine instance is already present. Cannot create a new instance of type {securityEngineType}");
                return false;
            }

            try
            {
                if (securityEngineType.HasValue)
                {
                    switch (securityEngineType.GetValueOrDefault())
                    {
                        case HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT.P81SecurityEngine:
                            securityEngine = CreateP81SecurityEngine();
                            return true;
                        case HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT.FireflySecurityEngine:
                            securityEngine = CreateFireflySecurityEngine();
                            PrepareMalwareProtection();
                            return true;
                    }
                }

                // This logs the field rather than the parameter; SetupSecurityEngine passes the
                // field, so both hold the same value on that path.
                Log.Error($"SWG: Unsupported security engine type: {this.securityEngineType}");
            }
            catch (Exception e)
            {
                Log.Error(e, "SWG: Unexpected exception inside security engine constructor");
            }

            return false;
        }

        /// <summary>
        /// An existing engine short-circuits to true. A failed type resolution is only logged, and
        /// creation is still attempted with whatever type is set; a null type makes
        /// CreateSecurityEngine return false.
        /// </summary>
        private bool SetupSecurityEngine(string policyFromCache)
        {
            if (securityEngine != null)
            {
                Log.Info($"Security engine is already configured as {securityEngineType}");
                return true;
            }

            try
            {
                ResolveSecurityEngineType(policyFromCache);
            }
            catch (Exception e)
            {
                Log.Error(e, "SWG: Failed to setup security engine");
            }

            try
            {
                return CreateSecurityEngine(securityEngineType);
            }
            catch (Exception e2)
            {
                Log.Error(e2, "SWG: exception in internalCreateSecurityEngine");
            }

            return false;
        }

        /// <summary>
        /// A resolved type is kept. Otherwise the policy JSON is parsed: a present flag picks
        /// Firefly when true and P81 when false. A missing flag or a policy that fails to parse
        /// falls through to the default, FireflySecurityEngine.
        /// </summary>
        private void ResolveSecurityEngineType(string policyFromCache)
        {
            if (securityEngineType.HasValue)
            {
                return;
            }

            try
            {
                rv1qAW4C8IwEaFbawsr.xbQliP485u1I5PLLpIB remoteConfig = JsonConvert.DeserializeObject<rv1qAW4C8IwEaFbawsr.xbQliP485u1I5PLLpIB>(policyFromCache);
                if (remoteConfig?.jAf45QsC6t.HasValue == true)
                {
                    bool fireflyEnabled = remoteConfig.jAf45QsC6t.Value;
                    securityEngineType = fireflyEnabled ? HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT.FireflySecurityEngine : HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT.P81SecurityEngine;
                    Log.Info($"SWG: Security engine type defined by remote config: {securityEngineType}");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SWG: Failed to parse Firefly enabled flag from policy. Exception: " + ex.Message);
            }

            securityEngineType = HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT.FireflySecurityEngine;
            Log.Info($"SWG: Security engine type defined by default: {securityEngineType}");
        }

        /// <summary>
        /// Maps levels 0..4 to five fixed values. Anything else, including the -1 used for a
        /// missing level, gives null.
        /// </summary>
        private static string MapDebugLogLevelToFireflyLogLevel(int debugLogLevel)
        {
            return debugLogLevel switch
            {
                4 => gusFBJN4x6yQQnIDYZH.WL01BRNEeqoHGbjrtns.thTNK9BVnG,
                3 => gusFBJN4x6yQQnIDYZH.WL01BRNEeqoHGbjrtns.WSbNGxpTDD,
                2 => gusFBJN4x6yQQnIDYZH.WL01BRNEeqoHGbjrtns.FMaNssbdCJ,
                1 => gusFBJN4x6yQQnIDYZH.WL01BRNEeqoHGbjrtns.sksN7IQ7Si,
                0 => gusFBJN4x6yQQnIDYZH.WL01BRNEeqoHGbjrtns.bb2NVspMws,
                _ => null
            };
        }

        /// <summary>
        /// Requires Initialized and an engine. It reports validation start, then tries the given
        /// policy and, if that fails, the cached fallback. Each failure path reports validation
        /// failed and leaves the state Initialized. Only after a successful start do the platform
        /// calls run, the state become Running and the end event get reported.
        /// </summary>
        private void StartSwgFeatures(string userId, string tenantId, string policy, string policyFromCache = null)
        {
            if (swgState != Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized)
            {
                Log.Warn("Inappropriate state. Cannot start SWG.");
                return;
            }

            Log.Info("SWG: state is Initialized, proceeding with startup...");
            if (securityEngine == null)
            {
                Log.Error("SWG: _securityEngine is null, cannot start");
                return;
            }

            bool flag = false;
            try
            {
                eventSink.ReportEvent(ReportingEvent.BuildSwgValidationStartEvent(DateTime.UtcNow));
                // An exception leaves flag false, so it is handled exactly like a false return.
                flag = securityEngine.start(userId, tenantId, policy);
            }
            catch (Exception e)
            {
                Log.Error(e, "SWG: Failed to start " + (securityEngine?.UFIjT4dQAgp() ?? "null") + " security engine");
            }

            Log.Info($"SWG: {securityEngine.UFIjT4dQAgp()}: start returned {flag}");
            if (!flag)
            {
                // policyFromCache is null when the retrieved policy already served as the main
                // policy, so there is nothing else to try.
                if (policyFromCache == null)
                {
                    Log.Error("SWG: Failed to start " + securityEngine.UFIjT4dQAgp() + " security engine and no fallback cache policy exists. Aborting.");
                    eventSink.ReportEvent(ReportingEvent.BuildSwgValidationFailedEvent(DateTime.UtcNow));
                    return;
                }

                Log.Error("SWG: Failed to start " + securityEngine.UFIjT4dQAgp() + " security engine with policy. Trying to start it with policy from cache...");
                try
                {
                    flag = securityEngine.start(userId, tenantId, policyFromCache);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "SWG: Failed to start " + (securityEngine?.UFIjT4dQAgp() ?? "null") + " security engine with policy from cache");
                    eventSink.ReportEvent(ReportingEvent.BuildSwgValidationFailedEvent(DateTime.UtcNow));
                    return;
                }

                Log.Info($"SWG: {securityEngine.UFIjT4dQAgp()}: start with policy from cache returned {flag}");
                if (!flag)
                {
                    Log.Error("SWG: Failed to start " + securityEngine.UFIjT4dQAgp() + " security engine with policy from cache. Aborting.");
                    eventSink.ReportEvent(ReportingEvent.BuildSwgValidationFailedEvent(DateTime.UtcNow));
                    return;
                }

                Log.Info("SWG: Successfully started " + securityEngine.UFIjT4dQAgp() + " security engine with policy from cache");
            }
            else
            {
                // Only a policy that started the engine on the first try is cached; a start from
                // the fallback does not write the cache again.
                CachePolicy(policy);
            }

            // These two static calls and the blocker call run only after a successful start.
            // StopSwgAsync calls two other members of the same static class and the blocker's
            // other member.
            LlYPmOjmYUZSu8K8jv99.qW1mR8jmXCsXFAlb02rB.QgFjmk6nO9l();
            LlYPmOjmYUZSu8K8jv99.qW1mR8jmXCsXFAlb02rB.BHMjmyUJIEf();
            ipv6NetComponentBlocker?.j44jLy3y6pP();
            // Running is set only here, after either policy has started the engine.
            swgState = Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running;
            eventSink.ReportEvent(ReportingEvent.BuildSwgValidationEndEvent(DateTime.UtcNow));
        }

        /// <summary>
        /// The result is recorded in featureStatus under the Firefly type, where
        /// MonitorMalwareProtection reads it.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void StartMalwareProtection()
        {
            if (malwareProtection == null)
            {
                Log.Error("SWG: _malwareProtection is null, cannot start");
            }
            else
            {
                bool flag = malwareProtection.start();
                Log.Info($"SWG: _malwareProtection.start returned {flag}");
                featureStatus.qTcC3PqxUU(HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT.FireflySecurityEngine, flag);
            }
        }

        /// <summary>
        /// Tries start, and on success marks the Firefly status and exits. Otherwise it waits two
        /// minutes, and cancellation during that wait also exits. The token is checked before each
        /// attempt. Every normal exit resets the flag and completes malwareRetryCompletion, which
        /// StopMalwareProtectionRetryAsync awaits. malwareProtection is dereferenced, so it must
        /// exist.
        /// </summary>
        private async Task StartMalwareProtectionWithRetryAsync(CancellationToken cancellationToken)
        {
            Log.Info("SWG: start StartMPAsync retry");
            malwareRetryRunning = true;
            malwareRetryCompletion = new TaskCompletionSource();

            while (!cancellationToken.IsCancellationRequested)
            {
                if (malwareProtection.start())
                {
                    featureStatus.qTcC3PqxUU(HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT.FireflySecurityEngine, true);

                    Log.Info("SWG: start MP succeeded!!");
                    break;
                }

                try
                {
                    await Task.Delay(MalwareProtectionRetryDelay, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    Log.Info("SWG: StartMPAsync canceled.");
                    break;
                }
            }

            malwareRetryRunning = false;
            malwareRetryCompletion.SetResult();
            Log.Info("SWG: stop MonitorMPAsync");
        }

        /// <summary>
        /// Returns at once when no loop runs. Otherwise it cancels the loop and awaits its
        /// completion, so protection is stopped only after the loop has ended. Errors from either
        /// step are logged, and the flag is cleared in any case.
        /// </summary>
        private async Task StopMalwareProtectionRetryAsync()
        {
            if (!malwareRetryRunning)
            {
                return;
            }

            try
            {
                malwareRetryCancellation.Cancel();
            }
            catch (Exception ex)
            {
                Log.Error("SWG: failed to cancel token." + ex.Message);
            }

            try
            {
                await malwareRetryCompletion.Task;
            }
            catch (Exception ex2)
            {
                Log.Error("SWG:exception occurred: " + ex2.Message);
            }

            malwareRetryRunning = false;
        }

        /// <summary>
        /// A null or empty policy is skipped, so the cache keeps its previous rules. A non-empty
        /// one is saved as an enabled config under the current user's SID.
        /// </summary>
        private void CachePolicy(string policy)
        {
            if (!string.IsNullOrEmpty(policy))
            {
                SwgConfig config = new SwgConfig
                {
                    IsEnabled = true,
                    Rules = policy
                };

                swgConfigManager.SaveConfig(deviceContext.UserSid, config);
                Log.Info("SWG: Successfully updated cache with new policy");
            }
            else
            {
                Log.Warn("SWG: Didn't update cache with null policy");
            }
        }

        /// <summary>
        /// When the session itself came from cache, the cached rules are returned without a network
        /// call. Otherwise it refreshes tokens if needed, fetches the rules from the web API, saves
        /// them as an enabled config and returns them. Any exception falls back to the cached
        /// rules, which may be null when nothing is cached.
        /// </summary>
        private string RetrievePolicy(string userId, string tenantId, string installationId)
        {
            if (deviceContext.SdpSessionLoadedFromCache)
            {
                return swgConfigManager.SwgConfig.Rules;
            }

            try
            {
                deviceContext.CheckAndRefreshTokensIfExpired();
                string accessToken = deviceContext.SdpSession?.AccessToken;
                WebApi webApi = WebApi.NewSmbWebApiClient(null);
                string swgRules = webApi.GetSwgRules(accessToken, userId, tenantId, installationId);
                // The raw response is parsed and replaced by the ToString() text of one of its
                // properties; that text is what gets cached and sent to the engine.
                swgRules = JsonConvert.DeserializeObject<boYIVa4f4t3CsLcHpEC.pajhgr4aQ0CQtqWVeqB>(swgRules).caQ4IORPVk.ToString();
                if (swgRules != null)
                {
                    SwgConfig config = new SwgConfig
                    {
                        IsEnabled = true,
                        Rules = swgRules
                    };

                    swgConfigManager.SaveConfig(deviceContext.UserSid, config);
                    return swgRules;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "SWG: Failed to retrieve policy from remote endpoint, will use local one (if any)");
            }

            return swgConfigManager.SwgConfig.Rules;
        }

        /// <summary>
        /// Follows the same try-then-fallback pattern as StartSwgFeatures, using the engine's
        /// refresh member. It requires Running, reports no validation events and leaves the state
        /// Running whatever the outcome. Only a first-try success is cached.
        /// </summary>
        private void RefreshSwgFeatures(string userId, string tenantId, string policy, string policyFromCache = null)
        {
            if (swgState != Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running)
            {
                Log.Error($"SWG: Cannot refresh SWG due to invalid state. Expected {Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running}, Received {swgState}");
                return;
            }

            if (securityEngine == null)
            {
                Log.Error("SWG: _securityEngine is null, cannot refresh policy");
                return;
            }

            bool flag = false;
            try
            {
                flag = securityEngine.DdojTZDJRFF(userId, tenantId, policy);
            }
            catch (Exception e)
            {
                Log.Error(e, "SWG: Failed to reresh " + (securityEngine?.UFIjT4dQAgp() ?? "null") + " security engine with policy");
            }

            Log.Info($"SWG: {securityEngine.UFIjT4dQAgp()}: refresh returned {flag}");
            if (!flag)
            {
                if (policyFromCache == null)
                {
                    Log.Error("SWG: Failed to refresh " + securityEngine.UFIjT4dQAgp() + " security engine and no fallback cache policy exists. Aborting.");
                    return;
                }

                Log.Error("SWG: Failed to refresh " + securityEngine.UFIjT4dQAgp() + " security engine with policy. Trying to refresh it with policy from cache...");
                try
                {
                    flag = securityEngine.DdojTZDJRFF(userId, tenantId, policyFromCache);
                }
                catch (Exception e)
                {
                    Log.Error(e, "SWG: Failed to refresh " + (securityEngine?.UFIjT4dQAgp() ?? "null") + " security engine with policy from cache");
                    return;
                }

                Log.Info($"SWG: {securityEngine.UFIjT4dQAgp()}: refreshed with policy from cache returned {flag}");
                if (!flag)
                {
                    Log.Error("SWG: Failed to refresh " + securityEngine.UFIjT4dQAgp() + " security engine with policy from cache. Aborting.");
                    return;
                }

                Log.Info("SWG: Successfully refreshed " + securityEngine.UFIjT4dQAgp() + " security engine with policy from cache");
            }
            else
            {
                CachePolicy(policy);
            }
        }

        /// <summary>
        /// Runs on the thread pool. Without a caller policy, the retrieved policy becomes the main
        /// one and there is no fallback. With one, the caller's policy is main and the retrieved
        /// one is the fallback, so RetrievePolicy is called, and may fetch and save, in both cases.
        /// Example: the trusted-network handler passes null, so policy comes from RetrievePolicy
        /// and policyFromCache stays null.
        /// </summary>
        private async Task StartSwgFeaturesAsync(string userId, string tenantId, string installationId, string policy = null)
        {
            await Task.Run(async () =>
            {
                await moduleInitialized.Task;
                string policyFromCache = null;
                if (string.IsNullOrEmpty(policy))
                {
                    Log.Debug("SWG: Received policy is empty- retreiving policy from cache");
                    policy = RetrievePolicy(userId, tenantId, installationId);
                }
                else
                {
                    policyFromCache = RetrievePolicy(userId, tenantId, installationId);
                }

                Log.Info($"SWG: StartSWG: state: {swgState}");
                // Initialization and start happen in one pass. The policy picks the engine type
                // here, and a successful InitializeSwg moves to Initialized, so the switch below
                // starts the features immediately; a failed one leaves Discovered and reaches the
                // default branch.
                if (swgState == Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Discovered)
                {
                    Log.Info("SWG: calling internalInitializeSWG");
                    InitializeSwg(policy);
                }

                switch (swgState)
                {
                    case Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running:
                        Log.Info("SWG: going to refresh SWG features");
                        RefreshSwgFeatures(userId, tenantId, policy, policyFromCache);
                        break;
                    case Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized:
                        Log.Info("SWG: going to start SWG features");
                        StartSwgFeatures(userId, tenantId, policy, policyFromCache);
                        break;
                    default:
                        Log.Warn(
                            $"Cannot start or refresh SWG due to inappropriate state ({swgState}). Expected either Running or Initialized");
                        break;
                }
            });
        }

        /// <summary>
        /// Starts a retry loop only while malware protection is not yet marked started for the
        /// Firefly type and no loop is running.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private void MonitorMalwareProtection()
        {
            if (!featureStatus.cwLCm5OqHh(HX5hU5tPRmJLnw1Ltej.eJq2I0ttWpiy2fwmOTT.FireflySecurityEngine) && !malwareRetryRunning)
            {
                // A new source for each loop; the field then refers to the source of the loop just
                // started.
                malwareRetryCancellation = new CancellationTokenSource();
                Task.Run(() => StartMalwareProtectionWithRetryAsync(malwareRetryCancellation.Token));
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. The stop call runs only after the retry loop has
        /// finished.
        /// </summary>
        [Conditional("EVBEZO_MALWARE_PROTECTION")]
        private async void StopMalwareProtection()
        {
            await StopMalwareProtectionRetryAsync();
            malwareProtection?.stop();
        }

        /// <summary>
        /// Runs under swgLock from StartSwgAsync and ShutdownAsync. It sets Initialized whatever
        /// the prior state was, and keeps the engine object, so the next start skips engine
        /// creation and goes straight to StartSwgFeatures.
        /// </summary>
        private async Task StopSwgAsync()
        {
            await Task.Run(async () =>
            {
                await moduleInitialized.Task;
                Log.Info($"SWG: StopSWG. state: {swgState}");
                LlYPmOjmYUZSu8K8jv99.qW1mR8jmXCsXFAlb02rB.y3QjmiGpmlc();
                LlYPmOjmYUZSu8K8jv99.qW1mR8jmXCsXFAlb02rB.Jpyjmqnns9v();
                securityEngine?.stop();
                ipv6NetComponentBlocker?.BCIjLqXlilU();
                swgState = Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized;
            });
        }

        /// <summary>
        /// Acts only from Discovered. A missing split tunneling object or a false initialization
        /// leaves Discovered, so UpdateSplitTunnelingAsync tries again later; success also makes a
        /// static platform call.
        /// </summary>
        private void InternalInitializeSplitTunneling()
        {
            if (splitTunnelingState != Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Discovered)
            {
                Log.Error("Cannot initialize SplitTunneling due to invalid state");
                return;
            }

            if (splitTunneling?.TawTB3opSx() == true)
            {
                splitTunnelingState = Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized;
                LlYPmOjmYUZSu8K8jv99.qW1mR8jmXCsXFAlb02rB.poXjmS3PpM3();
            }
        }

        /// <summary>
        /// Initializes the split tunneling driver.
        /// </summary>
        public void InitializeSplitTunneling()
        {
            InternalInitializeSplitTunneling();
        }

        /// <summary>
        /// Requires Running and leaves the state unchanged. A negative interface index is passed as
        /// null. Example: indices 12 and -1 become "12" and null. A missing object yields false,
        /// and both gateways must be non-null because ToString is called on them.
        /// </summary>
        private bool RefreshSplitTunneling(IPAddress physicalGateway, IPAddress vpnGateway, int physicalInterfaceIndex, int vpnInterfaceIndex, ukI9nB4EDAem4AXwR6d.WrMWq44ZD2MX3ir5XTO settings)
        {
            if (splitTunnelingState != Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running)
            {
                Log.Error($"SWG: Cannot refresh split tunneling. Unexpected state. Expected: {Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running}, Received: {splitTunnelingState}");
                return false;
            }

            bool flag = splitTunneling?.tp5TwKs7Ft(JsonConvert.SerializeObject(settings, Formatting.Indented), physicalGateway.ToString(),
                vpnGateway.ToString(),
                (physicalInterfaceIndex >= 0) ? physicalInterfaceIndex.ToString() : null,
                (vpnInterfaceIndex >= 0) ? vpnInterfaceIndex.ToString() : null) ?? false;
            Log.Info($"SWG: ST: Refresh result: {flag}");
            return flag;
        }

        /// <summary>
        /// Requires Initialized. Success moves to Running; failure stays Initialized, so a later
        /// update can try the start again.
        /// </summary>
        private bool StartSplitTunneling(IPAddress physicalGateway, IPAddress vpnGateway, int physicalInterfaceIndex, int vpnInterfaceIndex, ukI9nB4EDAem4AXwR6d.WrMWq44ZD2MX3ir5XTO settings)
        {
            if (splitTunnelingState != Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized)
            {
                Log.Error($"SWG: Cannot start split tunneling. Unexpected state. Expected: {Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized}, Received: {splitTunnelingState}");
                return false;
            }

            if (splitTunneling == null)
            {
                Log.Error("SWG: _splitTunneling is null, cannot start.");
                return false;
            }

            bool flag = splitTunneling.start(JsonConvert.SerializeObject(settings, Formatting.Indented), physicalGateway.ToString(), vpnGateway.ToString(),
                (physicalInterfaceIndex >= 0) ? physicalInterfaceIndex.ToString() : null,
                (vpnInterfaceIndex >= 0) ? vpnInterfaceIndex.ToString() : null);
            Log.Info($"SWG: ST: Start result: {flag}");
            if (flag)
            {
                splitTunnelingState = Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running;
            }

            return flag;
        }

        /// <summary>
        /// Acts only from Running. A successful stop returns to Initialized; a failed one stays
        /// Running.
        /// </summary>
        private void InternalStopSplitTunneling()
        {
            if (splitTunnelingState != Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running)
            {
                Log.Error($"SWG: Cannot stop split tunneling. Unexpected state. Expected: {Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running}, Received: {splitTunnelingState}");
                return;
            }

            if (splitTunneling == null)
            {
                Log.Error("SWG: ST: _splitTunneling is null, cannot stop");
                return;
            }

            bool flag = splitTunneling.stop();
            Log.Info($"SWG: ST: Stop result: {flag}");
            if (flag)
            {
                splitTunnelingState = Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized;
            }
        }

        /// <summary>
        /// Starts or refreshes split tunneling with the given parameters.
        /// </summary>
        /// <param name="physicalGateway">The physical gateway IP address.</param>
        /// <param name="vpnGateway">The VPN gateway IP address.</param>
        /// <param name="physicalInterfaceIndex">The physical interface index.</param>
        /// <param name="vpnInterfaceIndex">The VPN interface index.</param>
        /// <param name="settings">The split tunneling settings.</param>
        /// <returns>True if the start or refresh succeeded, False otherwise.</returns>
        public async Task<bool> UpdateSplitTunnelingAsync(IPAddress physicalGateway, IPAddress vpnGateway, int physicalInterfaceIndex, int vpnInterfaceIndex, ukI9nB4EDAem4AXwR6d.WrMWq44ZD2MX3ir5XTO settings)
        {
            // The settings object is changed in place before the lock is taken: the updatable
            // objects address, the object id list when the feature flag is absent, and the
            // internal FQDN exclusions. Under the lock, a Discovered state is initialized first,
            // then Initialized starts and Running refreshes. A null argument or any other state
            // returns false.
            if (settings == null)
            {
                Log.Error("SWG: ST: SplitTunneling settings parameter is null");
                return false;
            }

            string value;
            if (settings.exY47U9vos?.u1a4QYg5TP != null)
            {
                value = ConfigurationManager.AppSettings["UpdatableObjects.Address"];
                settings.exY47U9vos.u1a4QYg5TP.OvnKThROso = value;
                Log.Info("UpdatableObjectsUrl set to " + value);
            }

            bool featureFlagMissing;
            if (globalConfigManager != null)
            {
                bool? flag = globalConfigManager.GlobalConfig?.FeatureFlags?.Contains("ffKey.agent.updatable.objects.split.tunneling");
                // Missing counts as true when the global config or its flag list is null or the
                // key is absent, because GetValueOrDefault turns null into false.
                featureFlagMissing = !flag.GetValueOrDefault();
            }
            else
            {
                featureFlagMissing = true;
            }

            if (featureFlagMissing)
            {
                if (settings.exY47U9vos?.u1a4QYg5TP?.CGXKBTWJok != null)
                {
                    Log.Info("Feature flag 'ffKey.agent.updatable.objects.split.tunneling' is missing. Clearing updatableObjectIds list.");
                    // Cleared only when the list exists; a null list stays null.
                    settings.exY47U9vos.u1a4QYg5TP.CGXKBTWJok = new string[0];
                }
            }

            if (settings.exY47U9vos?.u1a4QYg5TP != null)
            {
                value = ConfigurationManager.AppSettings["SdpV2.Address"];
                // Example: a configured address "x" gives a one-element array; an empty or missing
                // setting gives an empty array, never null.
                settings.exY47U9vos.u1a4QYg5TP.OfkKl4ICxj = ((!string.IsNullOrEmpty(value)) ? new string[1] { value } : new string[0]);
                Log.Info("internalFqdnExclusions set to " + value);
            }

            await moduleInitialized.Task;
            await splitTunnelingLock.WaitAsync();
            try
            {
                // Allows a start without a prior InitializeSplitTunneling call. If that
                // initialization fails, the state stays Discovered and the switch returns false.
                if (splitTunnelingState == Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Discovered)
                {
                    Log.Warn("InternalInitializeSplitTunneling was triggered from StartSplitTunneling!");
                    InternalInitializeSplitTunneling();
                }

                switch (splitTunnelingState)
                {
                    case Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Initialized:
                        return StartSplitTunneling(physicalGateway, vpnGateway, physicalInterfaceIndex, vpnInterfaceIndex, settings);
                    case Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Running:
                        return RefreshSplitTunneling(physicalGateway, vpnGateway, physicalInterfaceIndex, vpnInterfaceIndex, settings);
                    default:
                        return false;
                }
            }
            finally
            {
                splitTunnelingLock.Release();
            }
        }

        /// <summary>
        /// Stops the split tunneling.
        /// </summary>
        public async Task StopSplitTunnelingAsync()
        {
            // When split tunneling is not Running, InternalStopSplitTunneling only logs an error
            // and changes nothing.
            await moduleInitialized.Task;
            await splitTunnelingLock.WaitAsync();
            try
            {
                InternalStopSplitTunneling();
            }
            finally
            {
                splitTunnelingLock.Release();
            }
        }

        private KuIiJd5LsI5PcAJtEq9.UVlLFi5RcFWYHMVoVdQ BuildTenantConfiguration()
        {
            // Every field comes from fixed text, the product name, the temp directory or
            // installationId, so each call builds the same configuration while installationId is
            // unchanged; it holds no tenant id.
            string text = Path.Combine(tempDirectory, "swg_cert_storage.dat");
            return new KuIiJd5LsI5PcAJtEq9.UVlLFi5RcFWYHMVoVdQ
            {
                Pjs58mORkZ = new QKVHEW5qWCFeb3UOjFu.fEqidc5y08oSAwS2Mcf
                {
                    EprOaESS70 = "Examplecorp Harmony SASE",
                    SuMOPaDb8M = DorlaTorProcess.ProductName + "netfilter2",
                    RlDOnK1vGo = tempDirectory,
                    Sr1OWRvCKV = 0,
                    EUKORxTpkL = text,
                    d6LODEWfeN = installationId,
                    FfuO6d9pKl = "BA2B293D-4AA8-432C-8EF7-377A1290EC2B"
                }
            };
        }

        /// <summary>
        /// async void, so callers never see a result. It needs swgModule2, which exists only after
        /// InitializeModule queried it. The tenant configuration is sent as indented JSON, the
        /// completion is awaited for an HRESULT, and a failing HRESULT becomes a COMException that
        /// is logged and not rethrown.
        /// </summary>
        private async void RefreshModuleConfiguration()
        {
            if (swgModule2 == null)
            {
                Log.Warn("SwgModule2 is absent, cannot refresh module configuration");
                return;
            }

            KuIiJd5LsI5PcAJtEq9.UVlLFi5RcFWYHMVoVdQ tenantConfiguration = BuildTenantConfiguration();
            wbLSNlTu1YYhtUKQbIJ.tBgswdTICGARpaerdJm completion = new wbLSNlTu1YYhtUKQbIJ.tBgswdTICGARpaerdJm();
            try
            {
                // Passed by reference as 0; its value after the call is not read.
                nint reserved = 0;
                swgModule2.qlWjTkmO79r(JsonConvert.SerializeObject(tenantConfiguration, Formatting.Indented), completion, ref reserved);
                int num = await completion.wxJTW4d14l();
                if (!COMHelper.SUCCEEDED(num))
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
        /// Started fire-and-forget from the constructor. Every failure path here leaves
        /// moduleInitialized incomplete, so all awaiting callers keep waiting. Order matters:
        /// library init, callback registration, module, module2, and then init with tenant config.
        /// </summary>
        private async void InitializeModule()
        {
            Log.Info("SWG: starting initialization");

            // Each native step returns an HRESULT checked with COMHelper.SUCCEEDED; a failed
            // library initialization ends the method with nothing else created.
            int num = jlNA6L1otVFE6uwoZF8.DrmHf41xOsHOZyktiRK.arn1QrokJ4();
            if (!COMHelper.SUCCEEDED(num))
            {
                Log.Error($"Swg_InitializeLibrary failed. hResult = {num}");
                return;
            }

            moduleCallback = new vK0OXXTdEOPUKyLiD2i.QB52AOTN9Cnh4U15oE1(eventSink);
            moduleCallback.bYRTUp3Vbx(OnUserNotification);
            // Passes a COM interface pointer made from moduleCallback. Unlike the other steps, a
            // failure here is only a warning and initialization continues.
            num = jlNA6L1otVFE6uwoZF8.DrmHf41xOsHOZyktiRK.OBk1iUkEoO(Marshal.GetComInterfaceForObject(moduleCallback, typeof(wuYBQ16qwXlm5NU0Hqv.WyfhAt6yBFQ6dCo52DT), CustomQueryInterfaceMode.Allow));
            if (!COMHelper.SUCCEEDED(num))
            {
                Log.Warn($"Failed to register debug log callback. hResult = {num}");
            }

            // Fills swgModule by reference; a failure aborts before anything that needs the module
            // is built.
            num = jlNA6L1otVFE6uwoZF8.DrmHf41xOsHOZyktiRK.x8g1kpDVkI(ref swgModule);
            if (!COMHelper.SUCCEEDED(num))
            {
                Log.Error($"Swg_GetModule failed. hResult = {num}");
                return;
            }

            try
            {
                swgModule2 = COMHelper.QueryInterface<IVAgiZ1r7RHS7yoj0hk.ayypw41jFS3q2didFCQ>(swgModule);
            }
            catch (COMException exception)
            {
                Log.Warn(exception, "Failed to retrieve ISwgModule2");
                return;
            }

            // The tenant configuration points into this directory, so it must exist before the
            // configuration is sent.
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            KuIiJd5LsI5PcAJtEq9.UVlLFi5RcFWYHMVoVdQ tenantConfiguration = BuildTenantConfiguration();
            wbLSNlTu1YYhtUKQbIJ.tBgswdTICGARpaerdJm completion = new wbLSNlTu1YYhtUKQbIJ.tBgswdTICGARpaerdJm();
            try
            {
                nint reserved = 0;
                // The module reports completion asynchronously through the completion object,
                // whose awaited result is the HRESULT checked below.
                swgModule2.ExNjT5GZLH1(JsonConvert.SerializeObject(tenantConfiguration, Formatting.Indented), moduleCallback, completion, ref reserved);
                num = await completion.wxJTW4d14l();
                if (!COMHelper.SUCCEEDED(num))
                {
                    throw new COMException("Failed to initialize swg module", num);
                }

                // These helpers are built only after the module has initialized, and
                // moduleInitialized is completed last, so every awaiting method finds swgModule,
                // malwareProtection and splitTunneling already set.
                malwareProtection = new BIZO018ZWcSvvw5KwFv.mulJOc8OegOQaZs68I5(swgModule, sessionTimer);
                splitTunneling = new drcCdkTPMhDTgH3xhHq.hRxeeQTtgpKJftoJRou(swgModule);
                InternalInitializeSplitTunneling();
                moduleInitialized.SetResult();
            }
            catch (COMException ex)
            {
                // Both catch blocks log and report the same init_failed event; they differ only in
                // the log text.
                Log.Error(ex, $"Failed to initialize SWG module. hResult = {ex.ErrorCode}");
                eventSink.ReportEvent(ReportingEvent.BuildEvent("Traffic", "traffic|swg|init_failed").WithException(ex, "onSWGServiceErrorAppear"));
                return;
            }
            catch (Exception ex2)
            {
                Log.Error(ex2, "Failed to initialize SWG module. Unknown exception.");
                eventSink.ReportEvent(ReportingEvent.BuildEvent("Traffic", "traffic|swg|init_failed").WithException(ex2, "onSWGServiceErrorAppear"));
                return;
            }
        }

        /// <summary>
        /// Detaches the watcher first, so no config reload runs during the stop. It then stops the
        /// feature under swgLock and finally stops split tunneling under its own lock. StopSwgAsync
        /// awaits moduleInitialized, so if initialization never completed, shutdown waits as well.
        /// </summary>
        public async Task ShutdownAsync()
        {
            try
            {
                if (configWatcher != null)
                {
                    configWatcher.EnableRaisingEvents = false;
                    configWatcher.Changed -= OnConfigFileChanged;
                    configWatcher.Dispose();
                    configWatcher = null;
                    Log.Info("SWG: Config file watcher disposed");
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "SWG: Error disposing config file watcher");
            }

            // A blocking Wait on the calling thread rather than an await. It keeps the stop from
            // interleaving with a StartSwgAsync that holds the lock.
            swgLock.Wait();
            try
            {
                await StopSwgAsync();
            }
            finally
            {
                swgLock.Release();
            }

            await StopSplitTunnelingAsync();
        }

        /// <summary>
        /// Runs unless split tunneling is still Discovered. Leaving Discovered requires
        /// splitTunneling to exist, so the dereference below has an object. It neither takes
        /// splitTunnelingLock nor changes the state.
        /// </summary>
        internal void FinalizeSplitTunneling()
        {
            if (splitTunnelingState != Xgmwkr6CQLWHUWrSUoR.Jd8kdZ68eQKVnsgknC5.Discovered)
            {
                Log.Info("SWG: performing split tunneling finalize");
                splitTunneling.bSVT9BgXES();
                LlYPmOjmYUZSu8K8jv99.qW1mR8jmXCsXFAlb02rB.IYhjmQlmCQP();
            }
        }

        /// <summary>
        /// A null notification is dropped. The handlers are read once and invoked synchronously on
        /// the caller's thread, so an exception from any handler propagates back to the module
        /// callback or engine that raised the notification.
        /// </summary>
        private void OnUserNotification(UserNotification notification)
        {
            if (notification != null)
            {
                userNotificationHandlers?.Invoke(notification);
            }
        }
    }
}
