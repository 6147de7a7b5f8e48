/*
 * Runs the agent as a Topshelf-hosted Windows service. Start returns at once and hands the real
 * work to a background task, which builds a dependency-injection container, resolves and wires the
 * components, registers IPC handlers, starts the IPC server, may run an update, and starts the
 * helper service. S3 power events and modern-standby notifications both go through OnSuspend and
 * OnResume, which are serialised by SleepResumeManager. On resume, ResumeAsync reconnects and
 * reopens the SDP channel. A shared cancellationSource is cancelled on suspend, stop and shutdown.
 * Most fields are assigned only by the startup task, so Stop and the event handlers depend on how
 * far that task has got.
 */
using AdapterStates;
using ConnectionDecisions;
using DpcSecurityCheck;
using MessageSources;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Zenrora.SelfProtection;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;
using DorlaTor.Service;
using ServiceEvents;
using SuspendResume;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Topshelf;

namespace Agent.Host {
    /// <summary>
    /// The public Start, Stop, OnPowerEvent, OnSessionChanged and OnServiceShutdown methods take
    /// Topshelf argument types and act as the host's lifecycle callbacks. Everything else is
    /// private wiring between the components resolved at startup.
    /// </summary>
    public class AgentService {
        private static Logger log;
        private IUserGroupCreation userGroupCreation;
        private TaskManager taskManager;
        private VPNManager vpnManager;
        private INetworkConnectivityMonitor clientConnectionMonitor;
        private LogsCleaner logsCleaner;
        private IDeviceBlockingClient deviceBlockingClient;
        private IVpnErrorHandlingManager vpnErrorHandlingManager;
        private ISplitTunnelingService splitTunnelingService;
        private IKillSwitchBootProtection killSwitchBootProtection;
        /// <summary>
        /// Becomes true only on Windows 7 or later, and only when NetfilterSetup.Initialize reports
        /// success. Stop calls NetfilterSetup.Shutdown only while this is true.
        /// </summary>
        private bool netfilterInitialized;
        private ServiceProvider serviceProvider;
        /// <summary>
        /// Holds the background initialization. Stop waits up to 10 seconds for it before disposing
        /// the container.
        /// </summary>
        private Task startupTask;
        private readonly SleepResumeManager sleepResumeManager;
        /// <summary>
        /// Toggled by OnPowerEvent when power events are simulated, so successive PowerStatusChange
        /// events alternate between suspend and resume.
        /// </summary>
        private bool simulatedSuspended = false;
        private ConnectionStateProvider connectionStateProvider;
        private ILoginServiceClient loginServiceClient;
        private ISplitTunnelingInformerClient splitTunnelingInformerClient;
        private ITrafficStatsClient trafficStatsClient;
        private AnalyticsReporter analyticsReporter;
        private SdpChannel sdpChannel;
        private ConnectionOptions connectionOptions;
        private ISelfProtectionService selfProtectionService;
        private IWinsockProtectionManager winsockProtectionManager;
        private DpcManager dpcManager;
        private SecurityCheckManager securityCheckManager;
        private ProactiveMonitorManager proactiveMonitorManager;
        /// <summary>
        /// Created in the constructor and cancelled by OnSuspend, Stop and OnServiceShutdown.
        /// WaitClientConnected swaps in a fresh instance, so code that cancels later reaches the
        /// newest source.
        /// </summary>
        private CancellationTokenSource cancellationSource;
        private ServiceContext serviceContext;
        private IMessageSource messageSource;
        private IIdlingTimerManager idlingTimerManager;
        private IApiObfuscation apiObfuscation;
        private ITenantSelectionManager tenantSelectionManager;
        private UserConfigManager userConfigManager;
        private GlobalConfigManager globalConfigManager;
        private SwgConfigManager swgConfigManager;
        private DeviceRegistrar deviceRegistrar;
        private IAdapterState adapterState;
        private IIpcServer ipcServer;
        private IServerCallInvoker serverCallInvoker;
        private ITimeoutSynchronizer timeoutSynchronizer;
        private ServiceHost serviceHost;
        private IAgentUpdatesSvc agentUpdatesSvc;
        private IServiceEventSource serviceEventSource;
        /// <summary>
        /// Set to true by the static constructor and not changed anywhere in this class.
        /// </summary>
        public static bool IsAgentActive;
        /// <summary>
        /// Started by the static constructor, so it measures time since the type was first used.
        /// </summary>
        public static Stopwatch AgentUptimeClock;
        /// <summary>
        /// Created stopped and started at the beginning of each ResumeAsync call.
        /// </summary>
        public static Stopwatch ResumeStopwatch;
        private ISvcToUiHubEx svcToUiHub;

        /// <summary>
        /// A failure here is only logged as a warning, so startup continues without the crash dumps
        /// folder.
        /// </summary>
        private void CreateCrashDumpsFolder() {
            try {
                string directory = DorlaTorProcess.GetAppDataDirectory("CrashDumps");
                if (!System.IO.Directory.Exists(directory)) {
                    System.IO.Directory.CreateDirectory(directory);
                }
            } catch (Exception ex) {
                log.Warn(ex, "Failed to create crash dumps folder");
            }
        }

        /// <summary>
        /// Returns true immediately, so the host treats the service as started while initialization
        /// still runs on the thread pool. The start time is captured first so that the init events
        /// reported later measure from the moment of entry.
        /// </summary>
        public bool Start(HostControl hostControl) {
            var startUtcTime = DateTime.UtcNow;

            CreateCrashDumpsFolder();

            // Registers the code-page encodings, which .NET Core does not include by default, so
            // later code can request legacy Windows code pages by number or name.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Registered before the startup task is launched, so Stop is hooked even if
            // initialization later faults.
            ProcessExitHooks.Register(Stop);

            startupTask = Task.Run(() => InitializeServicesAsync(startUtcTime));
            // The OnlyOnFaulted continuation logs the task's AggregateException. Without it, an
            // initialization failure would go unobserved and leave no trace in the log.
            startupTask.ContinueWith(t => log.Fatal(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            return true;
        }

        /// <summary>
        /// Resolves components in a fixed order. Calls whose result is discarded exist only to make
        /// the container construct those components now instead of on first use. Later steps depend
        /// on earlier fields, for example taskManager, vpnErrorHandlingManager and
        /// splitTunnelingService, which the NetworkChanged handler uses.
        /// </summary>
        private async Task InitializeServicesAsync(DateTime startUtcTime) {
            var services = new ServiceCollection();
            new ServiceConfigurator().ConfigureServices(services);
            var provider = services.BuildServiceProvider();
            // Kept in a field so that Stop can dispose the container and the services it owns.
            serviceProvider = provider;

            analyticsReporter = provider.GetRequiredService<AnalyticsReporter>();
            analyticsReporter.Start();
            // The start event is reported before any heavy resolution. The end event follows once
            // the core components exist, so the gap between them measures resolution time.
            analyticsReporter.Report(ReportingEventV2.BuildInitStartAgentAppStartEvent(startUtcTime));

            if (WinVersions.IsWin7OrHigher) {
                netfilterInitialized = NetfilterSetup.Initialize(analyticsReporter);
            }

            // Autorun is configured with the UI executable path and then enabled with Service as
            // the reason.
            Autorun.InitSingleton(Utils.GetUiExePath(), null);
            Autorun.Instance.Enable(true, AutorunReason.Service);

            // GetService returns null when the type is not registered, unlike GetRequiredService.
            // The same interface is resolved again below to attach the timeout source.
            timeoutSynchronizer = provider.GetService<ITimeoutSynchronizer>();
            provider.GetService<LocalProxyService>();
            userConfigManager = provider.GetRequiredService<UserConfigManager>();
            globalConfigManager = provider.GetRequiredService<GlobalConfigManager>();
            swgConfigManager = provider.GetRequiredService<SwgConfigManager>();
            deviceRegistrar = provider.GetRequiredService<DeviceRegistrar>();
            adapterState = provider.GetRequiredService<IAdapterState>();
            ipcServer = provider.GetRequiredService<IIpcServer>();
            provider.GetRequiredService<IDpcInformerSvc>();
            provider.GetRequiredService<SdpSessionMonitor>();
            sdpChannel = provider.GetRequiredService<SdpChannel>();
            provider.GetRequiredService<SdpDumpService>();
            connectionOptions = provider.GetRequiredService<ConnectionOptions>();

            analyticsReporter.Report(ReportingEventV2.BuildInitStartAgentAppEndEvent(startUtcTime));

            // Options are loaded after the end-of-init event is reported. They are reset on each
            // resume and unloaded and disposed in Stop.
            await connectionOptions.LoadAsync();

            selfProtectionService = provider.GetRequiredService<ISelfProtectionService>();
            // A false result is only logged and startup continues. Later self-protection calls
            // depend on this initialization having succeeded.
            if (!await selfProtectionService.Initialize()) {
                log.Error("[Service] SelfProtectionService.Initialize() returned false; subsequent Start calls will fail until cphsmon-api is reinitialised");
            }

            winsockProtectionManager = provider.GetRequiredService<IWinsockProtectionManager>();
            dpcManager = provider.GetRequiredService<DpcManager>();
            loginServiceClient = provider.GetRequiredService<ILoginServiceClient>();
            // Subscribed so that a logout tears down the DPC manager through OnLoginStatusChanged.
            loginServiceClient.LoginStatusChanged += OnLoginStatusChanged;
            securityCheckManager = provider.GetRequiredService<SecurityCheckManager>();
            userGroupCreation = provider.GetRequiredService<IUserGroupCreation>();
            provider.GetRequiredService<LocalNetworkMonitor>();
            vpnErrorHandlingManager = provider.GetRequiredService<IVpnErrorHandlingManager>();
            splitTunnelingService = provider.GetRequiredService<ISplitTunnelingService>();
            killSwitchBootProtection = provider.GetRequiredService<IKillSwitchBootProtection>();
            provider.GetRequiredService<RoutingManager>();
            provider.GetRequiredService<WfpFilterManager>();
            // Connects the timeout source to the synchronizer; both are resolved from the same
            // container.
            provider.GetRequiredService<ITimeoutSynchronizer>().Attach(provider.GetRequiredService<ITimeoutSource>());
            trafficStatsClient = provider.GetRequiredService<ITrafficStatsClient>();
            serviceEventSource = provider.GetRequiredService<IServiceEventSource>();
            // Modern-standby transitions take the same OnSuspend and OnResume path as S3 power
            // events from OnPowerEvent.
            trafficStatsClient.ModernStandbyStarted += OnModernStandbyStarted;
            trafficStatsClient.ModernStandbyEnded += OnModernStandbyEnded;
            vpnManager = provider.GetRequiredService<VPNManager>();
            taskManager = provider.GetRequiredService<TaskManager>();

            var dns = provider.GetRequiredService<DnsServerManager>();
            provider.GetRequiredService<NetworkChangeMonitor>().NetworkChanged += (sender, args) => {
                dns.SetDnsServers(args.GetDnsServers().Select(ip => {
                    IPAddress.TryParse(ip, out var address);
                    return address;
                }).ToArray());
                vpnErrorHandlingManager.ApplyNetworkKillSwitch(ServiceSettings.Instance.IsNetworkKillSwitchEnabled.GetValueOrDefault());
                splitTunnelingService.ApplyLanBlocker(ServiceSettings.Instance.IsLanBlockerEnabled.GetValueOrDefault());
                taskManager.UpdateNetwork(args.GetNetworkInfo());
            };

            idlingTimerManager = provider.GetRequiredService<IIdlingTimerManager>();
            provider.GetRequiredService<RemoteControlService>();
            provider.GetRequiredService<DnsLocationChecker>();
            provider.GetRequiredService<ConnectionDecisionEvaluator>();
            serviceHost = provider.GetRequiredService<ServiceHost>();
            serviceHost.SetWinsockProtection(winsockProtectionManager);
            connectionStateProvider = provider.GetRequiredService<ConnectionStateProvider>();

            // A single DpcErrorReporter instance is shared by the fallback manager, the connection
            // state source, the VPN and task managers, and the web blocker.
            var errorReporter = provider.GetRequiredService<DpcErrorReporter>();
            provider.GetRequiredService<SwgFallbackManager>().SetErrorReporter(errorReporter);
            provider.GetRequiredService<ConnectionStateSource>().SetErrorReporter(errorReporter);
            vpnManager.SetErrorReporter(errorReporter);
            taskManager.SetErrorReporter(errorReporter);
            provider.GetRequiredService<Layer7WebBlocker>().SetErrorReporter(errorReporter);
            provider.GetRequiredService<InformAgentWakeService>();

            proactiveMonitorManager = provider.GetRequiredService<ProactiveMonitorManager>();
            // A failure is logged and startup goes on. The field is already assigned, so
            // OnAgentConfigReceived and Stop still call into this manager.
            try {
                await proactiveMonitorManager.InitializeAsync();
            } catch (Exception ex) {
                log.Error(ex, "Failed to initialize ProactiveMonitorManager");
            }

            splitTunnelingInformerClient = provider.GetRequiredService<ISplitTunnelingInformerClient>();
            serviceHost.ProtocolChanged += OnProtocolChanged;
            provider.GetRequiredService<UpdateScheduler>();
            agentUpdatesSvc = provider.GetRequiredService<IAgentUpdatesSvc>();
            serviceContext = provider.GetRequiredService<ServiceContext>();
            provider.GetRequiredService<ServiceArgsValidator>().Initialize(serviceContext);
            messageSource = provider.GetRequiredService<IMessageSource>();
            // Agent configuration messages are forwarded to the proactive monitor on the thread
            // pool.
            messageSource.MessageReceived += OnAgentConfigReceived;
            clientConnectionMonitor = provider.GetRequiredService<INetworkConnectivityMonitor>();

            // Started with a file pattern that matches this service's log files.
            logsCleaner = new LogsCleaner("service_*.log");
            logsCleaner.Start();

            deviceBlockingClient = provider.GetRequiredService<IDeviceBlockingClient>();
            deviceBlockingClient.Start();
            apiObfuscation = provider.GetRequiredService<IApiObfuscation>();
            tenantSelectionManager = provider.GetRequiredService<ITenantSelectionManager>();
            tenantSelectionManager.MoveAndEncryptTenantInfoFile();
            svcToUiHub = provider.GetRequiredService<ISvcToUiHubEx>();
            // A client switch is handled as a connection loss and resets the VPN state.
            clientConnectionMonitor.ClientSwitched += OnClientSwitched;

            // Each call maps an IPC interface type to its container-resolved implementation on the
            // shared invoker. This happens before the IPC server is started below.
            RegisterIpcService<ISvcToUiHub>(provider);
            RegisterIpcService<ILoginSvc>(provider);
            RegisterIpcService<IVpnSvc>(provider);
            RegisterIpcService<IPublicIpSvc>(provider);
            RegisterIpcService<IWifiScannerSvc>(provider);
            RegisterIpcService<IConfigSvc>(provider);
            RegisterIpcService<ILogsCollectionSvc>(provider);

            serverCallInvoker = provider.GetRequiredService<IServerCallInvoker>();
            ipcServer.Start();
            // If the pipe bind fails, the error is logged as fatal but initialization continues,
            // and the agent runs without IPC.
            try {
                await ipcServer.InitializationTask;
            } catch (Exception ex) {
                log.Fatal(ex, "[IPC_SERVER_STARTUP_FAILED] Pipe '{Pipe}' first-instance bind failed; agent continues with IPC unavailable.", DorlaTorProcess.MainPipeName);
            }

            // An update runs only when the version check asks for one and there are no recorded
            // failed updates. For example, a failed count of 1 skips the updater. ExecuteUpdater
            // is then waited on synchronously inside this task.
            bool shouldUpdate = VersionHelper.ShouldAgentUpdateOnBoot(Utils.GetCurrentAppVersion);
            if (shouldUpdate) {
                shouldUpdate = await agentUpdatesSvc.GetFailedUpdatesCount() == 0;
            }
            if (shouldUpdate) {
                agentUpdatesSvc.ExecuteUpdater(false).GetAwaiter().GetResult();
            }

            // Grants start rights on the service to everyone. If this fails, a warning is logged
            // and startup continues.
            if (!ServiceHelper.AllowServiceRightsForEveryone(DorlaTorProcess.ProductName + ".service", ServiceAPIHelper.ServiceAccessRights.ServiceStart)) {
                log.Warn("Failed to adjust start rights for service");
            }

            // The helper service start result is logged. Exceptions are caught so that they cannot
            // fault the startup task at its final step.
            try {
                bool started = ServiceHelper.StartServiceByName(DorlaTorProcess.HelperServiceName);
                log.Info($"Helper service start result: {started}. HelperServiceName: {DorlaTorProcess.HelperServiceName}");
            } catch (Exception ex) {
                log.Error(ex, "Failed to start helper service.");
            }
        }

        /// <summary>
        /// As an async void event handler, this cannot pass exceptions to the raiser, so the
        /// try/catch keeps them from escaping. Only the LoggedOut status causes any work.
        /// </summary>
        private async void OnLoginStatusChanged(LoginState status) {
            try {
                if (status.Status == LoginStatus.LoggedOut) {
                    log.Info("[Service] User logged out - uninitialize dpcManager");
                    await dpcManager.UninitializeAsync();
                }
            } catch (Exception ex) {
                log.Error(ex, "[Service] Error while handling LoginStatusChanged event");
            }
        }

        /// <summary>
        /// Maps the traffic-stats client's standby notifications onto the shared suspend path.
        /// </summary>
        private void OnModernStandbyStarted() {
            log.Info("ModernStandby started");
            OnSuspend();
        }

        private void OnModernStandbyEnded() {
            log.Info("ModernStandby finished");
            OnResume();
        }

        private void OnClientConnectionTimeout(object sender, EventArgs e) {
            log.Warn("STUBBED OUT CLIENT CONNECTION TIMEOUT");
        }

        private void OnClientSwitched(object sender, EventArgs e) {
            HandleClientConnectionLoss(false);
        }

        /// <summary>
        /// isTimeout only changes the text in the log. All reset steps share one catch, so an
        /// exception in an earlier step skips the later resets.
        /// </summary>
        private void HandleClientConnectionLoss(bool isTimeout) {
            string reason = isTimeout ? "timeout" : "switch";
            try {
                log.Warn($"Client connection {reason} - disconnecting vpn connections and reverting ip routes");
                taskManager.Reset(null);

                VPNManager.RevertRoutes();
                vpnErrorHandlingManager.Reset();
                splitTunnelingService.Reset();
                killSwitchBootProtection.Reset();
            } catch (Exception ex) {
                log.Error(ex, $"Unexpected exception while handling client connection {reason}.");
            }
        }

        /// <summary>
        /// The sender is cast to ServiceHost because this handler is only subscribed to
        /// serviceHost.ProtocolChanged. The protocol is read from the host's current configuration.
        /// </summary>
        private void OnProtocolChanged(object sender, EventArgs e) {
            var host = (ServiceHost)sender;
            connectionStateProvider.SelectProtocol(host.Config().ProtocolType);
        }

        /// <summary>
        /// Work is moved to the thread pool so that the message source's event call is not held up.
        /// Errors are logged inside the task because nothing awaits it.
        /// </summary>
        private void OnAgentConfigReceived(object sender, string agentConfigJson) {
            _ = Task.Run(async () => {
                try {
                    if (proactiveMonitorManager != null)
                        await proactiveMonitorManager.ApplyAgentConfigAsync(agentConfigJson);
                } catch (Exception ex) {
                    log.Error(ex, "Error applying agent config to ProactiveMonitorManager");
                }
            });
        }

        /// <summary>
        /// Resolves both the invoker and the implementation from the given provider, then registers
        /// the implementation under the interface type as the call handler.
        /// </summary>
        public void RegisterIpcService<TService>(IServiceProvider provider) where TService : class {
            var invoker = provider.GetRequiredService<IServerCallInvoker>();
            var service = provider.GetRequiredService<TService>();
            invoker.RegisterCallHandler(typeof(TService), service);
        }

        /// <summary>
        /// Shutdown order: first stop IPC and cancel pending work, then tell connected callers the
        /// service is stopping, then wait up to 5000 ms for the helper service. After that come the
        /// disconnect, the resets and route reversion, then the SDP channel, protection components,
        /// DPC, monitors and analytics, and finally the container. The outer catch means an
        /// unhandled exception skips every remaining step.
        /// </summary>
        public void Stop() {
            try {
                log.Info("Stop sequence initiated.");

                ipcServer.Stop();
                cancellationSource.Cancel();

                log.Info("Split Tunneling finalize before stoping the service.");
                try {
                    serverCallInvoker.BroadcastCallback(typeof(ICommonServiceCallbacks), "ServiceStopRequested", null);
                    var result = ServiceHelper.WaitServiceStopped(DorlaTorProcess.HelperServiceName, 5000);
                    log.Info($"HelperService stopped: {result}");
                } catch (Exception e) {
                    log.Error(e, "Failed to stop helper service.");
                }
                log.Info("Disconnecting vpn connections and reverting ip routes.");
                // Terminate is started without awaiting so that the resets below run while the
                // disconnect is in progress. It is awaited before RevertRoutes, so routes are
                // reverted only after the disconnect finishes.
                var disconnectVpnTask = connectionStateProvider.Terminate("Service stop");
                vpnErrorHandlingManager.Reset();
                splitTunnelingService.Reset();

                killSwitchBootProtection.Reset();
                disconnectVpnTask.GetAwaiter().GetResult();
                VPNManager.RevertRoutes();

                log.Info("Stopping SdpChannel");
                try {
                    // Close is requested first and then waited for, so the channel is fully closed
                    // before connection options are unloaded.
                    sdpChannel.TriggerClose();
                    sdpChannel.WaitForClose();
                    log.Info("SdpChannel stopped");
                } catch (Exception exception) {
                    log.Error(exception, "Exception when trying to close sdp channel");
                }

                log.Info("Unloading sdpv2");
                // Options are unloaded before they are disposed.
                connectionOptions.UnloadAsync().GetAwaiter().GetResult();
                connectionOptions.Dispose();

                log.Info("Unloading SelfProtection");
                // The self-protection service is disposed only if it implements IDisposable.
                winsockProtectionManager?.Dispose();
                (selfProtectionService as IDisposable)?.Dispose();

                log.Info("Unloading Dpc");
                dpcManager.StopAsync().GetAwaiter().GetResult();
                dpcManager.Dispose();

                log.Info("Stopping ProactiveMonitorManager");
                try {
                    proactiveMonitorManager?.StopAsync().GetAwaiter().GetResult();
                } catch (Exception ex) {
                    log.Error(ex, "Error shutting down ProactiveMonitorManager");
                }

                log.Info("Disposing Configuration Manager");
                deviceRegistrar?.Dispose();

                log.Info("Stopping logs cleaner");
                logsCleaner.Stop();

                // Blocks until queued analytics events are flushed, before the monitors and the
                // container are disposed.
                analyticsReporter.FlushAsync().GetAwaiter().GetResult();

                log.Info("Stopping .NET version moninoring");
                clientConnectionMonitor.Dispose();
                NetworkInterfaceProvider.Dispose();

                // Waits at most 2000 ms for the original policy value to be restored. A timeout
                // only produces a warning.
                var smartMultiHomedRestoreTask = SmartMultiHomedNameResolution.RestoreOriginalValue();
                if (!smartMultiHomedRestoreTask.Wait(2000)) {
                    log.Warn("SmartMultiHomedNameResolution policy original value was NOT restored in time");
                }

                if (netfilterInitialized) {
                    try {
                        log.Info("Finalizing netfilter...");

                        NetfilterSetup.Shutdown();
                    } catch (Exception ex) {
                        log.Error(ex, "Failed to finalize Netfilter");
                        return;
                    }
                    log.Info("Netfilter finalized successfully");
                }

                // Wait rethrows a faulted startup task as an exception. That is caught here, so a
                // failed startup cannot stop the container from being disposed.
                try { startupTask?.Wait(TimeSpan.FromSeconds(10)); }
                catch (Exception ex) { log.Warn(ex, "Startup task did not complete cleanly before service stop"); }

                // Disposing the provider also disposes the disposable services that the container
                // created.
                try { serviceProvider?.Dispose(); }
                catch (Exception ex) { log.Error(ex, "Failed to dispose service provider"); }
            } catch (Exception ex) {
                log.Error(ex);
            }
        }

        private bool ResetCancellationIfClientStopped() {
            if (clientConnectionMonitor.ClientWasRunningAndStopped()) {
                cancellationSource = new CancellationTokenSource();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the client monitor does not report a client that ran and then stopped.
        /// Otherwise it replaces cancellationSource and blocks until the client connects or a
        /// cancellation fires, and it returns false after either outcome. ResumeAsync treats false
        /// as the client never having connected.
        /// </summary>
        private bool WaitClientConnected(CancellationToken ct = default) {
            if (clientConnectionMonitor.ClientWasRunningAndStopped()) {
                cancellationSource = new CancellationTokenSource();
                // Linking the new field token with the caller's token lets either a suspend or
                // stop, or the resume's own cancellation, end the wait. The link is disposed in
                // the finally block.
                var linkedCancellation = LinkedCancellation.Create(cancellationSource.Token, ct);
                try {
                    log.Info("Client app is not running, waiting for it to connect...");
                    if (!clientConnectionMonitor.WaitClientConnected((CancellationToken)linkedCancellation)) {
                        return false;
                    }
                    log.Info("Finished waiting for client app");
                    return false;
                } finally {
                    linkedCancellation.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// The caller waits at most 1500 ms for the delegate, while the delegate itself checks its
        /// elapsed time against 2 seconds. For example, a run of 1.8 s releases this caller at 1.5
        /// s but still logs the within-timeframe trace. Inside the delegate, the sleep flag is set
        /// first, then the shared token is cancelled, then socket-exception handling is
        /// unsubscribed and the sleep event is reported.
        /// </summary>
        private void OnSuspend() {
            var suspendBeganAt = DateTime.Now;

            sleepResumeManager.Suspend(() => {
                try {
                    connectionStateProvider.Sleep(true).GetAwaiter().GetResult();
                } catch (Exception ex) {
                    log.Error(ex, "Failed to set Sleep flag in OnSuspend");
                }

                cancellationSource.Cancel();
                sdpChannel.UnsibscribeSocketException();
                analyticsReporter.Report(ReportingEvent.BuildSystemEvent("system|sleep"));

                if (DateTime.Now - suspendBeganAt > TimeSpan.FromSeconds(2))
                    log.Warn(
                        "Suspend task completed execution, however it finished AFTER OS resumed from sleep. This might lead to unexpected issues - please review the code executing in OnSuspend and make sure it always completes under 2 seconds.");
                else
                    log.Trace("Suspend task completed execution in the 2 seconds timeframe imposed by the OS.");
            }).Wait(1500);
        }

        /// <summary>
        /// SleepResumeManager calls ResumeAsync and supplies the cancellation token it receives.
        /// </summary>
        private void OnResume() {
            sleepResumeManager.Resume(ResumeAsync);
        }

        /// <summary>
        /// In simulation mode, each PowerStatusChange becomes an alternating Suspend or
        /// ResumeSuspend: the first becomes Suspend and the next becomes ResumeSuspend. The event
        /// goes to the service event source before any suspend or resume handling. QuerySuspend and
        /// Suspend both suspend, and three resume codes all resume. The method returns true for
        /// every event.
        /// </summary>
        public bool OnPowerEvent(HostControl hostControl, PowerEventArguments args) {
            log.Info("OnPowerEvent " + args.EventCode);
            var eventCode = args.EventCode;
            if (Troubleshooting.SimulatePowerEvents() && args.EventCode == PowerEventCode.PowerStatusChange) {
                eventCode = simulatedSuspended ? PowerEventCode.ResumeSuspend : PowerEventCode.Suspend;
                simulatedSuspended = !simulatedSuspended;
            }

            try {
                serviceEventSource?.OnPowerEvent(eventCode);
            } catch (Exception ex) {
                log.Error(ex, "Error forwarding power event to idle monitoring service");
            }

            if (eventCode == PowerEventCode.QuerySuspend || eventCode == PowerEventCode.Suspend) {
                log.Info("S3 Standby started");
                OnSuspend();
            }

            if (eventCode == PowerEventCode.ResumeSuspend || eventCode == PowerEventCode.ResumeCritical
                                                          || eventCode == PowerEventCode.ResumeAutomatic) {
                log.Info("S3 Standby completed");
                OnResume();
            }

            return true;
        }

        /// <summary>
        /// Any status other than LoginResponseSuccess counts as logged out, so ResumeAsync stops
        /// its reconnect work.
        /// </summary>
        private async Task<bool> IsUserLoggedOutAsync() {

            var loginState = await loginServiceClient.GetLoginStatus();
            if (loginState.Status != LoginStatus.LoginResponseSuccess) {
                log.Info("User is logged out, reconnect cancelled.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null arguments are logged and ignored. Each forward has its own try block, so a failing
        /// security check does not stop the event source from being notified.
        /// </summary>
        public void OnSessionChanged(SessionChangedArguments args) {
            if (args == null) {
                log.Warn("OnSessionChanged invoked with null arg");
                return;
            }

            log.Info("OnSessionChange: " + args.ReasonCode);
            try {
                securityCheckManager?.HandleSessionChange(args.ReasonCode);
            } catch (Exception ex) {
                log.Error(ex, "Error during security check on session change");
            }

            try {
                serviceEventSource?.OnSessionChange(args.ReasonCode);
            } catch (Exception ex) {
                log.Error(ex, "Error forwarding session change event to idle monitoring service");
            }
        }

        /// <summary>
        /// Cancels pending work and blocks until the connection is terminated. It does not run the
        /// Stop sequence.
        /// </summary>
        public void OnServiceShutdown(HostControl hostControl) {
            log.Info("Service is being shut down...");
            cancellationSource.Cancel();
            connectionStateProvider.Terminate("Service is being shut down").GetAwaiter().GetResult();
        }

        /// <summary>
        /// This static method uses its own logger, so it can run without a service instance.
        /// Failures are logged and never thrown.
        /// </summary>
        public static void LogoutOnUninstall() {
            var logger = LogManager.GetCurrentClassLogger();
            try {
                if (!UninstallLogout.TryLogout())
                    logger.Error("Failed to logout during uninstall.");
            } catch (Exception ex) {
                logger.Error(ex, "Failed to logout during uninstall: ");
            }
        }

        /// <summary>
        /// Only the sleep manager and the first cancellation source are created here. Every other
        /// field is filled in by InitializeServicesAsync.
        /// </summary>
        public AgentService() {
            sleepResumeManager = new SleepResumeManager();
            cancellationSource = new CancellationTokenSource();
        }

        static AgentService() {
            log = LogManager.GetCurrentClassLogger();
            IsAgentActive = true;
            AgentUptimeClock = Stopwatch.StartNew();
            ResumeStopwatch = new Stopwatch();
        }

        /// <summary>
        /// Resume sequence: set the sleep flag, reset options, dispose the SDP channel and reset
        /// boot protection. Next, wait for the client and then launch or reconnect, check the
        /// login, create the user group and run any needed auto update. Finally, reopen the channel
        /// and wait for the VPN to connect. Token checks between stages end the sequence early on
        /// cancellation, and the finally block always clears the sleep and resuming flags.
        /// </summary>
        private async Task ResumeAsync(CancellationToken token) {
            log.Trace("OnResume enty point");

            analyticsReporter.Report(ReportingEventV2.BuildInitAgentWokenUpStartEvent(DateTime.UtcNow));

            // Captured when the resume starts, so the reported connect time counts from here.
            // Convert.ToInt32 rounds the seconds to the nearest integer, so 12.6 s is reported as
            // 13.
            var suspendStartTime = DateTime.Now;
            ResumeStopwatch.Start();

            try {
                token.ThrowIfCancellationRequested();
                await connectionStateProvider.Sleep(true);
                analyticsReporter.Report(ReportingEventV2.BuildInitAgentWokenUpEndEvent(DateTime.UtcNow));
                connectionOptions.Reset();
                sdpChannel.TriggerDispose();
                log.Trace("SdpChannel.TriggerDispose();");

                token.ThrowIfCancellationRequested();

                killSwitchBootProtection.Reset();

                token.ThrowIfCancellationRequested();

                // When no client connection was observed, Launch is used with the host's
                // ConnectOnLaunch setting, which is false if the config or the value is null.
                // Otherwise the connection is reconnected, with the resuming flag set.
                bool clientNeverConnected = !WaitClientConnected(token);
                if (clientNeverConnected) {
                    log.Trace("Fast startup detected, triggering Launch instead of Reconnect");
                    await connectionStateProvider.Launch(serviceHost.Config()?.ConnectOnLaunch?.Value ?? false);
                } else {
                    connectionStateProvider.IsResumingAfterSleep = true;
                    await connectionStateProvider.Reconnect("awake");
                }
                token.ThrowIfCancellationRequested();

                // An early return still runs the finally block, so the sleep flag is cleared even
                // after a logout.
                if (await IsUserLoggedOutAsync()) {
                    return;
                }

                userGroupCreation.Create();
                token.ThrowIfCancellationRequested();

                analyticsReporter.Report(ReportingEvent.BuildNetworkEvent("awake|disconnect|onAwake", "", "", null, null));

                token.ThrowIfCancellationRequested();
                // This waits synchronously. If an update ran, the awake event is reported and the
                // method returns without reopening the SDP channel.
                var performedUpdate = agentUpdatesSvc.PerformAutoUpdateIfRequired().GetAwaiter().GetResult();
                if (performedUpdate) {
                    log.Info("Performing auto update on session unlock after sleep.");
                    analyticsReporter.Report(ReportingEvent.BuildSystemEvent("system|awake"));
                    return;
                }

                token.ThrowIfCancellationRequested();
                // Blocks until the disposed channel has closed, or until the token is cancelled,
                // before asking it to open again.
                sdpChannel.WaitForCloseIndefinitely(token);
                await sdpChannel.TriggerOpen(null);
                log.Info("Triggered Open, waiting until SdpChannel is on Opened state");

                // Wait for SdpChannel to actually open
                var channelOpened = await sdpChannel.WhenOpened(token);
                log.Info("Finished waiting SdpChannel opened");

                // The sleep flag is cleared once the channel has been waited on, whether or not it
                // actually opened.
                await connectionStateProvider.Sleep(false);

                analyticsReporter.Report(ReportingEvent.BuildSystemEvent("system|awake"));
                if (await IsUserLoggedOutAsync()) {
                    return;
                }

                deviceBlockingClient.Refresh();

                // The method waits for Connected only if a connection is in progress or
                // established and the channel opened. Task.Delay(-1, token) completes only on
                // cancellation, so WhenAny ends on either connection or cancellation, and the
                // IsCancellationRequested check tells the two apart.
                if (connectionStateProvider.CurrentConnectionState != VPNConnectionState.Disconnected &&
                    connectionStateProvider.CurrentConnectionState != VPNConnectionState.Disconnecting &&
                    channelOpened) {
                    log.Info("Waiting for connect after sleep.");

                    await Task.WhenAny(
                        connectionStateProvider.WhenInState(VPNConnectionState.Connected),
                        Task.Delay(-1, token));
                    if (!token.IsCancellationRequested) {
                        var time = DateTime.Now - suspendStartTime;
                        var timeResult = Convert.ToInt32(time.TotalSeconds);
                        log.Info($"Vpn finally connected after sleep. (Time:{timeResult}s)");
                        analyticsReporter.Report(ReportingEvent.BuildAwakeConnectTimeEvent(timeResult));
                    }
                }
            } finally {
                // The flag is cleared again here so that early returns and cancellations also
                // leave the provider out of sleep mode. A failure is logged so that the resuming
                // flag below is still reset.
                try {
                    await connectionStateProvider.Sleep(false);
                } catch (Exception ex) {
                    log.Error(ex, "Failed to clear Sleep flag in OnResume finally block");
                }
                connectionStateProvider.IsResumingAfterSleep = false;
            }
        }
    }
}
