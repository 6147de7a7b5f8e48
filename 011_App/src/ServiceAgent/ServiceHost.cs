/*
 * Hosts the agent as a Windows service, with OnStart, StopService, OnPowerEvent, OnSessionChanged
 * and OnShutdown as the entry points the service host calls. OnStart returns at once and builds a
 * dependency injection container on a background task, then resolves, loads and starts the
 * components in a fixed order and finally starts the IPC server. Suspend and resume, whether from
 * power events or modern standby notifications, are queued on one ResumeTaskRunner. On resume the
 * agent tears down the SDP channel, reconnects or relaunches the VPN and reopens the channel.
 * StopService tears these components down again in a fixed order and blocks until each one
 * finishes.
 */
using Microsoft.Extensions.DependencyInjection;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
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
using Topshelf;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceAgent
{
    /// <summary>
    /// Most fields are assigned only by the background task in OnStart, so any entry point that
    /// runs before that task reaches a field sees it unset.
    /// </summary>
    public class ServiceHost
    {
        private static Logger logger;

        private FirewallGuard firewallGuard;
        private VpnController vpnController;
        private RouteReverter routeReverter;
        private ClientMonitor clientMonitor;
        private LogsCleaner logsCleaner;
        private NetworkStateWatcher networkStateWatcher;
        private IPathManager pathManager;
        private ITunnelManager tunnelManager;
        private IpRouteReverter ipRouteReverter;
        private bool isNetfilterInitialized;

        /// <summary>
        /// Created in the constructor, so it exists before any power or standby event can queue
        /// suspend or resume work on it.
        /// </summary>
        private readonly ResumeTaskRunner resumeTaskRunner;
        /// <summary>
        /// Used only when power events are simulated; it flips on each PowerStatusChange so that
        /// these events alternate between Suspend and ResumeSuspend.
        /// </summary>
        private bool simulatedSuspended;

        private IVpnProcessController vpnProcessController;
        private ILoginSessionHandler loginSessionHandler;
        private ProcessWatcher processWatcher;
        private StandbyNotifier standbyNotifier;
        private EventReporter eventReporter;
        private DorlaTor.Core.Sdp.SdpChannel sdpChannel;
        private SdpSessionLoader sdpSessionLoader;
        private ProcessProtector processProtector;
        private DpcGuard dpcGuard;
        private ISecurityCheckState securityCheckState;

        /// <summary>
        /// Cancelled by StopService, OnShutdown and the suspend task to end a pending wait for the
        /// client app. WaitClientConnected and CheckClientRunning replace it with a fresh instance,
        /// so each cancel reaches only the wait that is current.
        /// </summary>
        private CancellationTokenSource clientWaitCancellation;
        private IDeviceSession deviceSession;
        private ProtocolMonitor protocolMonitor;
        private IDeviceTrustChecker deviceTrustChecker;
        private ITenantChangeDetector tenantChangeDetector;
        private UserConfigManager userConfigManager;
        private GlobalConfigManager globalConfigManager;
        private SwgConfigManager swgConfigManager;

        private ConfigStore configStore;
        private IIpcServer ipcServer;
        private IServerCallInvoker callInvoker;
        private AgentStatus agentStatus;
        private ClientSession clientSession;
        private IAgentUpdatesSvc agentUpdatesSvc;
        private IIdleMonitor idleMonitor;

        /// <summary>
        /// Set once by the static constructor, so it reads true as soon as the type has been
        /// touched.
        /// </summary>
        public static bool IsInitialized;
        /// <summary>
        /// Starts running when the type is initialised and is never stopped here, so it measures
        /// time since that point.
        /// </summary>
        public static Stopwatch StartupTimer;
        /// <summary>
        /// Created stopped and started on each resume. Stopwatch.Start continues from the previous
        /// elapsed time, so the value adds up across all wakes.
        /// </summary>
        public static Stopwatch WakeTimer;

        private ISvcToUiHubEx2 uiHub;

        public ServiceHost()
        {
            resumeTaskRunner = new ResumeTaskRunner();
            clientWaitCancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Runs before the first use of the type, so the logger and timers exist before any
        /// instance method runs.
        /// </summary>
        static ServiceHost()
        {
            logger = LogManager.GetCurrentClassLogger();
            IsInitialized = true;
            StartupTimer = Stopwatch.StartNew();
            WakeTimer = new Stopwatch();
        }

        /// <summary>
        /// A failure to create the folder is only logged, so startup goes on without it.
        /// </summary>
        private void CreateCrashDumpsFolder()
        {
            try
            {
                String text = DorlaTorProcess.GetAppDataDirectory("CrashDumps");
                if (!Directory.Exists(text))
                {
                    Directory.CreateDirectory(text);
                }
            }
            catch (Exception exc)
            {
                logger.Warn(exc, "Failed to create crash dumps folder");
            }
        }

        /// <summary>
        /// Returns true before any component exists; the real startup runs on a background task
        /// whose faults are logged as fatal by the continuation at the end.
        /// </summary>
        public bool OnStart(HostControl hostControl)
        {
            DateTime startUtcTime = DateTime.UtcNow;

            CreateCrashDumpsFolder();

            // Registers the code page encodings with the runtime so that Encoding.GetEncoding can
            // resolve legacy code pages anywhere in the process.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Registers StopService as the stop callback before the background startup begins.
            ServiceStopListener.Register(StopService);

            // The task is discarded on purpose; its only observer is the OnlyOnFaulted
            // continuation below.
            _ = Task.Run(async () =>
            {
                var services = new ServiceCollection();
                new ServiceRegistrations().ConfigureServices(services);
                // This container supplies every component below and is kept only through the
                // references stored in fields.
                ServiceProvider container = services.BuildServiceProvider();

                eventReporter = container.GetRequiredService<EventReporter>();
                eventReporter.Initialize();
                // Reports the start event with the time captured before the task began, so
                // queueing delay is included.
                eventReporter.Report(ReportingEvent.BuildInitStartAgentAppStartEvent(startUtcTime));

                if (WinVersions.IsWin7OrHigher)
                {
                    // The result is stored so that StopService calls NetfilterDriver.Shutdown only
                    // if this call succeeded. Below Windows 7 the flag stays false.
                    isNetfilterInitialized = NetfilterDriver.Initialize(eventReporter);
                }

                Autorun.InitSingleton(Utils.GetUiExePath(), null);
                Autorun.Instance.Enable(true, AutorunReason.ServiceStart);

                // GetService returns null when the type isn't registered, unlike the
                // GetRequiredService calls, which throw.
                agentStatus = container.GetService<AgentStatus>();
                // The result is discarded, so only the effects of resolving it matter here. The
                // same applies to the other calls whose result is not kept.
                container.GetService<TelemetryCollector>();
                userConfigManager = container.GetRequiredService<UserConfigManager>();
                globalConfigManager = container.GetRequiredService<GlobalConfigManager>();
                swgConfigManager = container.GetRequiredService<SwgConfigManager>();
                configStore = container.GetRequiredService<ConfigStore>();
                ipcServer = container.GetRequiredService<IIpcServer>();
                container.GetRequiredService<IDpcInformerSvc>();
                container.GetRequiredService<DpcStateSync>();
                sdpChannel = container.GetRequiredService<DorlaTor.Core.Sdp.SdpChannel>();
                sdpSessionLoader = container.GetRequiredService<SdpSessionLoader>();
                eventReporter.Report(ReportingEvent.BuildInitStartAgentAppEndEvent(startUtcTime));

                // The three loaders are awaited one after another, so each load has finished
                // before the next starts.
                await sdpSessionLoader.LoadAsync();

                processProtector = container.GetRequiredService<ProcessProtector>();
                await processProtector.LoadAsync();

                dpcGuard = container.GetRequiredService<DpcGuard>();
                await dpcGuard.LoadAsync();

                securityCheckState = container.GetRequiredService<ISecurityCheckState>();
                firewallGuard = container.GetRequiredService<FirewallGuard>();
                pathManager = container.GetRequiredService<IPathManager>();
                tunnelManager = container.GetRequiredService<ITunnelManager>();
                ipRouteReverter = container.GetRequiredService<IpRouteReverter>();
                container.GetRequiredService<WifiMonitor>();
                container.GetRequiredService<DnsLeakGuard>();
                container.GetRequiredService<AgentStatus>().Attach(container.GetRequiredService<StatusProvider>());
                standbyNotifier = container.GetRequiredService<StandbyNotifier>();
                idleMonitor = container.GetRequiredService<IIdleMonitor>();

                // Modern standby is sent to the same OnSuspend and OnResume as S3 power events, so
                // both paths share the resume queue.
                standbyNotifier.SubscribeStandbyStarted(() =>
                {
                    logger.Info("ModernStandby started");
                    OnSuspend();
                });
                standbyNotifier.SubscribeStandbyFinished(() =>
                {
                    logger.Info("ModernStandby finished");
                    OnResume();
                });

                routeReverter = container.GetRequiredService<RouteReverter>();
                vpnController = container.GetRequiredService<VpnController>();

                var dns = container.GetRequiredService<DnsServerRegistry>();
                container.GetRequiredService<NetworkAddressMonitor>().SubscribeAddressesChanged((object s, NetworkAddressesChangedEventArgs args) =>
                {
                    dns.SetServers(args.GetDnsServers().Select(ipStr =>
                    {
                        IPAddress.TryParse(ipStr, out IPAddress ip);
                        return ip;
                    }).ToArray());
                    // GetValueOrDefault turns an unset setting into false, which disables the kill
                    // switch and the LAN blocker.
                    pathManager.SetKillSwitch(ServiceSettings.Instance.IsNetworkKillSwitchEnabled.GetValueOrDefault());
                    tunnelManager.SetLanBlocking(ServiceSettings.Instance.IsLanBlockerEnabled.GetValueOrDefault());
                    vpnController.UpdateNetwork(args.GetNetworkInfo());
                });

                protocolMonitor = container.GetRequiredService<ProtocolMonitor>();
                container.GetRequiredService<ReconnectScheduler>();
                clientSession = container.GetRequiredService<ClientSession>();
                vpnProcessController = container.GetRequiredService<IVpnProcessController>();
                loginSessionHandler = container.GetRequiredService<ILoginSessionHandler>();
                processWatcher = container.GetRequiredService<ProcessWatcher>();
                // Each change to the client session settings passes its protocol to the VPN
                // process controller through OnSettingsChanged.
                clientSession.SubscribeChanged(OnSettingsChanged);
                container.GetRequiredService<SessionKeeper>();
                agentUpdatesSvc = container.GetRequiredService<IAgentUpdatesSvc>();
                deviceSession = container.GetRequiredService<IDeviceSession>();
                clientMonitor = container.GetRequiredService<ClientMonitor>();

                // Takes the file pattern of the service logs it prunes.
                logsCleaner = new LogsCleaner("service_*.log");
                logsCleaner.Start();

                networkStateWatcher = container.GetRequiredService<NetworkStateWatcher>();
                networkStateWatcher.Start();

                deviceTrustChecker = container.GetRequiredService<IDeviceTrustChecker>();
                tenantChangeDetector = container.GetRequiredService<ITenantChangeDetector>();
                tenantChangeDetector.MoveAndEncryptTenantInfoFile();

                uiHub = container.GetRequiredService<ISvcToUiHubEx2>();
                clientMonitor.SubscribeClientSwitched(OnClientConnectionSwitched);

                // All handlers are registered before ipcServer.Start below, so each interface has
                // a handler when the server begins serving calls.
                RegisterIpcHandler<ISvcToUiHub>(container);
                RegisterIpcHandler<ILoginSvc>(container);
                RegisterIpcHandler<IVpnSvc>(container);
                RegisterIpcHandler<IPublicIpSvc>(container);
                RegisterIpcHandler<IWifiScannerSvc>(container);
                RegisterIpcHandler<IConfigSvc>(container);
                RegisterIpcHandler<ILogsCollectionSvc>(container);

                callInvoker = container.GetRequiredService<IServerCallInvoker>();
                ipcServer.Start();

                // An update on boot runs only if the version check asks for one and no earlier
                // update attempt has failed; a failed count above zero skips it.
                bool shouldUpdate = VersionHelper.ShouldAgentUpdateOnBoot(Utils.GetCurrentAppVersion);
                if (shouldUpdate)
                {
                    shouldUpdate = await agentUpdatesSvc.GetFailedUpdatesCount() == 0;
                }

                if (shouldUpdate)
                {
                    // Blocks this task until the updater call completes, so the rights change and
                    // the helper service start wait for it.
                    agentUpdatesSvc.ExecuteUpdater().GetAwaiter().GetResult();
                }

                // Grants start rights on this service to everyone; a failure is only logged.
                if (!DorlaTor.Core.Misc.ServiceHelper.AllowServiceRightsForEveryone(DorlaTorProcess.ProductName + ".service", ServiceAPIHelper.ServiceAccessRights.Start))
                {
                    logger.Info("Failed to adjust start rights for service");
                }

                try
                {
                    // A thrown exception is logged and ends the startup task normally, so it never
                    // reaches the fatal continuation.
                    bool started = DorlaTor.Core.Misc.ServiceHelper.StartServiceByName(DorlaTorProcess.HelperServiceName);
                    logger.Info($"Helper service start result: {started}. HelperServiceName: {DorlaTorProcess.HelperServiceName}");
                }
                catch (Exception exc)
                {
                    logger.Error(exc, "Failed to start helper service.");
                }
            }).ContinueWith(t =>
            {
                // t.Exception is the AggregateException holding whatever escaped the startup task.
                logger.Fatal(t.Exception);
            },
            TaskContinuationOptions.OnlyOnFaulted);

            return true;
        }

        private void OnClientConnectionTimeout(Object obj, EventArgs eventArgs)
        {
            logger.Warn("STUBBED OUT CLIENT CONNECTION TIMEOUT");
        }

        /// <summary>
        /// A client switch is handled like a lost connection but logged with the reason "switch".
        /// </summary>
        private void OnClientConnectionSwitched(Object obj, EventArgs eventArgs)
        {
            HandleClientConnectionLost(false);
        }

        /// <summary>
        /// Disconnects the VPN and then reverts the static routes, paths, tunnels and IP routes. An
        /// exception at any step is logged and skips the steps after it.
        /// </summary>
        private void HandleClientConnectionLost(Boolean isTimeout)
        {
            string reason = isTimeout ? "timeout" : "switch";

            try
            {
                logger.Warn("Client connection " + reason + " - disconnecting vpn connections and reverting ip routes");

                vpnController.Disconnect(null);
                RouteReverter.RevertAll();
                pathManager.Restore();
                tunnelManager.Restore();
                ipRouteReverter.Revert();
            }
            catch (Exception exc)
            {
                logger.Error(exc, "Unexpected exception while handling client connection " + reason + ".");
            }
        }

        /// <summary>
        /// The sender is cast to ClientSession, so this handler works only on events raised by a
        /// ClientSession.
        /// </summary>
        private void OnSettingsChanged(Object obj, EventArgs args)
        {
            ClientSession sett = (ClientSession)obj;
            vpnProcessController.SelectProtocol(sett.GetSettings().ProtocolType);
        }

        /// <summary>
        /// Resolves the handler for THandler and registers it on the call invoker under
        /// typeof(THandler), which is the key IPC calls are matched on.
        /// </summary>
        public void RegisterIpcHandler<THandler>(IServiceProvider container) where THandler : class
        {
            IServerCallInvoker serverCallInvoker = container.GetRequiredService<IServerCallInvoker>();
            THandler obj = container.GetRequiredService<THandler>();
            serverCallInvoker.RegisterCallHandler(typeof(THandler), obj);
        }

        /// <summary>
        /// Stops the IPC server first and then ends pending client waits. It asks clients to stop
        /// the helper service and waits for it, restores routing and drivers, and flushes and
        /// disposes the rest in a fixed order.
        /// </summary>
        public void StopService()
        {
            try
            {
                logger.Info("Stop sequence initiated.");
                ipcServer.Stop();

                clientWaitCancellation.Cancel();

                logger.Info("Split Tunneling finalize before stoping the service.");
                try
                {
                    // Broadcasts ServiceStopRequested to connected clients, then waits up to 5000
                    // ms for the helper service to stop; either failure is only logged.
                    callInvoker.BroadcastCallback(typeof(ICommonServiceCallbacks), nameof(ICommonServiceCallbacks.ServiceStopRequested), null);

                    bool result = DorlaTor.Core.Misc.ServiceHelper.WaitServiceStopped(DorlaTorProcess.HelperServiceName, 5000);
                    logger.Info($"HelperService stopped: {result}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to stop helper service.");
                }

                logger.Info("Disconnecting vpn connections and reverting ip routes.");

                // Termination starts first and runs while paths, tunnels and IP routes are
                // restored; it is awaited only before the static routes are reverted.
                var terminateTask = vpnProcessController.Terminate("Service stop");

                pathManager.Restore();
                tunnelManager.Restore();
                ipRouteReverter.Revert();

                terminateTask.GetAwaiter().GetResult();
                RouteReverter.RevertAll();

                logger.Info("Stopping SdpChannel");
                try
                {
                    // TriggerClose only starts the close; WaitForClose blocks until the channel
                    // has closed.
                    sdpChannel.TriggerClose();
                    sdpChannel.WaitForClose();
                    logger.Info("SdpChannel stopped");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Exception when trying to close sdp channel");
                }

                logger.Info("Unloading sdpv2");
                // Each component is unloaded before it is disposed, in the same order they were
                // loaded at startup.
                sdpSessionLoader.UnloadAsync().GetAwaiter().GetResult();
                sdpSessionLoader.Dispose();

                logger.Info("Unloading ProcessProtection");
                processProtector.UnloadAsync().GetAwaiter().GetResult();
                processProtector.Dispose();

                logger.Info("Unloading Dpc");
                dpcGuard.UnloadAsync().GetAwaiter().GetResult();
                dpcGuard.Dispose();

                logger.Info("Stopping logs cleaner");
                logsCleaner.Stop();

                // Flushes queued events before the client monitor and network provider are
                // disposed.
                eventReporter.FlushAsync().GetAwaiter().GetResult();

                logger.Info("Stopping .NET version moninoring");
                clientMonitor.Dispose();

                NetworkInterfaceProvider.Dispose();

                //Restore smart mult-homed name resolution policy
                if (!ResolutionPolicyManager.Restore().Wait(2000))
                {
                    // Restore().Wait(2000) returns false if the restore task has not finished
                    // within 2 s; the stop then goes on regardless.
                    logger.Warn("SmartMultiHomedNameResolution policy original value was NOT restored in time");
                }

                // Runs only if NetfilterDriver.Initialize succeeded in OnStart.
                if (isNetfilterInitialized)
                {
                    try
                    {
                        logger.Info("Finalizing netfilter...");
                        NetfilterDriver.Shutdown();
                    }
                    catch (Exception exc)
                    {
                        logger.Error(exc, "Failed to finalize Netfilter");
                        return;
                    }
                    logger.Info("Netfilter finalized successfully");
                }
            }
            catch (Exception exc)
            {
                // Any exception not caught inside ends the whole stop sequence here, and the steps
                // after it are skipped.
                logger.Error(exc);
            }
        }

        /// <summary>
        /// If the client is missing, it replaces the wait cancellation source and reports false;
        /// otherwise it reports true.
        /// </summary>
        private bool CheckClientRunning()
        {
            if (clientMonitor.IsClientMissing())
            {
                clientWaitCancellation = new CancellationTokenSource();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the client app is already present. If it is missing, it waits and
        /// returns false whether the wait succeeds or not, which sends OnResume down the Launch
        /// path.
        /// </summary>
        private bool WaitClientConnected(CancellationToken ct = default)
        {
            if (clientMonitor.IsClientMissing())
            {
                clientWaitCancellation = new System.Threading.CancellationTokenSource();

                // The linked source is cancelled by either clientWaitCancellation, from stop,
                // shutdown or suspend, or by the caller's token.
                using (var cts = LinkedCancellation.Create(clientWaitCancellation.Token, ct))
                {
                    logger.Info("Client app is not running, waiting for it to connect...");
                    if (!clientMonitor.WaitClientConnected(cts))
                    {
                        return false;
                    }

                    logger.Info("Finished waiting for client app");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Queues the suspend work and blocks the caller for at most 1500 ms. The 2 s check inside
        /// measures from the moment the event arrived, so queueing delay counts too; for example, a
        /// start 1.8 s later that runs 0.3 s logs the warning.
        /// </summary>
        private void OnSuspend()
        {
            DateTime suspendBeganAt = DateTime.Now;

            resumeTaskRunner.Enqueue((Action)delegate ()
            {
                // Cancelling here ends a wait for the client that a resume task may still be
                // running.
                clientWaitCancellation.Cancel();
                sdpChannel.UnsibscribeSocketException();
                eventReporter.Report(ReportingEvent.BuildSystemEvent("system|sleep"));

                if (DateTime.Now - suspendBeganAt > TimeSpan.FromSeconds(2))
                {
                    logger.Warn("Suspend task completed execution, however it finished AFTER OS resumed from sleep. This might lead to unexpected issues - please review the code executing in OnSuspend and make sure it always completes under 2 seconds.");
                }
                else
                {
                    logger.Trace("Suspend task completed execution in the 2 seconds timeframe imposed by the OS.");
                }
            })
            .Wait(1500);
        }

        /// <summary>
        /// Queues a cancellable task. The token is checked between steps, so a later cancellation
        /// stops the sequence at the next check.
        /// </summary>
        private void OnResume()
        {
            resumeTaskRunner.EnqueueCancellable(async (CancellationToken token) =>
            {
                logger.Debug("OnResume enty point");
                eventReporter.Report(ReportingEvent.BuildInitAgentWokenUpStartEvent(DateTime.UtcNow));
                DateTime startWake = DateTime.Now;
                WakeTimer.Start();

                token.ThrowIfCancellationRequested();

                eventReporter.Report(ReportingEvent.BuildInitAgentWokenUpEndEvent(DateTime.UtcNow));

                // The old channel is disposed here and reopened further down, only after it has
                // fully closed.
                sdpSessionLoader.Reinitialize();
                sdpChannel.TriggerDispose();
                logger.Trace("SdpChannel.TriggerDispose();");
                
                token.ThrowIfCancellationRequested();

                ipRouteReverter.Revert();

                token.ThrowIfCancellationRequested();

                if (!WaitClientConnected(token))
                {
                    logger.Debug("Fast startup detected, triggering Launch instead of Reconnect");
                    // A null settings object or a null ConnectOnLaunch resolves to false, so the
                    // launch does not auto-connect.
                    await vpnProcessController.Launch(clientSession.GetSettings()?.ConnectOnLaunch?.Value ?? false);
                }
                else
                {
                    // Marks this connection attempt as part of waking from sleep; the flag is
                    // cleared at the end of this task.
                    vpnProcessController.IsResumingAfterSleep = true;
                    await vpnProcessController.Reconnect("awake");
                }

                token.ThrowIfCancellationRequested();

                // A user who is not logged in ends the resume here, before the firewall refresh
                // and the channel reopen.
                if (await IsUserLoggedOut())
                {
                    return;
                }

                firewallGuard.Refresh();
                token.ThrowIfCancellationRequested();

                eventReporter.Report(ReportingEvent.BuildNetworkEvent("awake|disconnect|onAwake"));

                token.ThrowIfCancellationRequested();

                // Blocks on the update check; if an update is performed, the task reports awake
                // and returns without reopening the SDP channel.
                if (agentUpdatesSvc.PerformAutoUpdateIfRequired().GetAwaiter().GetResult())
                {
                    logger.Info("Performing auto update on session unlock after sleep.");
                    eventReporter.Report(ReportingEvent.BuildSystemEvent("system|awake"));
                    return;
                }

                token.ThrowIfCancellationRequested();
                // Waits until the disposed channel has closed, bounded only by the token, before
                // it is opened again.
                sdpChannel.WaitForCloseIndefinitely(token);
                await sdpChannel.TriggerOpen();

                logger.Info("Triggered Open, waiting until SpdChannel is on Opened state");
                // The result of WhenOpened decides below whether the task waits for the VPN to
                // connect.
                bool sdpOpened = await sdpChannel.WhenOpened(token);
                logger.Info("Finished waiting SdpChannel opened");
                eventReporter.Report(ReportingEvent.BuildSystemEvent("system|awake"));

                if (await IsUserLoggedOut())
                {
                    return;
                }

                networkStateWatcher.Check();
                if (vpnProcessController.CurrentConnectionState != VPNConnectionState.Disconnected 
                    && vpnProcessController.CurrentConnectionState != VPNConnectionState.Error
                    && sdpOpened)
                {
                    logger.Info("Waiting for connect after sleep.");
                    // Task.Delay(-1, token) never ends except by cancellation, so this waits until
                    // the VPN reaches Connected or the resume is cancelled.
                    await Task.WhenAny(vpnProcessController.WhenInState(VPNConnectionState.Connected), Task.Delay(-1, token));
                    if (!token.IsCancellationRequested)
                    {
                        // Convert.ToInt32 rounds a double to the nearest integer, with ties going
                        // to even: 12.5 s gives 12 and 13.6 s gives 14.
                        int secondsElapsed = System.Convert.ToInt32((DateTime.Now - startWake).TotalSeconds);
                        logger.Info($"Vpn finally connected after sleep. (Time:{secondsElapsed}s)");
                        eventReporter.Report(ReportingEvent.BuildAwakeConnectTimeEvent(secondsElapsed));
                    }
                }

                vpnProcessController.IsResumingAfterSleep = false;
            });
        }

        /// <summary>
        /// Forwards each power event to the idle monitor, then maps suspend and resume codes onto
        /// OnSuspend and OnResume. It always reports success to the host.
        /// </summary>
        public bool OnPowerEvent(HostControl hostControl, PowerEventArguments powerArgs)
        {
            logger.Info("OnPowerEvent " + powerArgs.EventCode.ToString());

            PowerEventCode ev = powerArgs.EventCode;
            if (Troubleshooting.SimulatePowerEvents())
            {
                if (powerArgs.EventCode == PowerEventCode.PowerStatusChange)
                {
                    // With simulation on, the first PowerStatusChange acts as Suspend, the next as
                    // ResumeSuspend, and so on.
                    ev = simulatedSuspended ? PowerEventCode.ResumeSuspend : PowerEventCode.Suspend;
                    simulatedSuspended = !simulatedSuspended;
                }
            }

            try
            {
                // The null check lets power events that arrive before startup has resolved the
                // idle monitor go through without forwarding.
                idleMonitor?.HandlePowerEvent(ev);
            }
            catch (Exception exc)
            {
                logger.Error(exc, "Error forwarding power event to idle monitoring service");
            }

            // QuerySuspend and Suspend both start the suspend work, and each one queues its own
            // task.
            if (ev == PowerEventCode.QuerySuspend || ev == PowerEventCode.Suspend)
            {
                logger.Info("S3 Standby started");
                OnSuspend();
            }

            // Each of the three resume codes queues a separate resume task.
            if (ev == PowerEventCode.ResumeSuspend
                || ev == PowerEventCode.ResumeCritical
                || ev == PowerEventCode.ResumeAutomatic)
            {
                logger.Info("S3 Standby completed");

                OnResume();
            }

            return true;
        }

        /// <summary>
        /// Each handler has its own try block, so a failure in the security check does not stop the
        /// idle monitor from getting the event.
        /// </summary>
        public void OnSessionChanged(SessionChangedArguments sessionChangedArguments)
        {
            if (sessionChangedArguments == null)
            {
                logger.Warn("OnSessionChanged invoked with null arg");
                return;
            }

            logger.Info("OnSessionChange: " + sessionChangedArguments.ReasonCode.ToString());

            try
            {
                securityCheckState?.HandleSessionChange(sessionChangedArguments.ReasonCode);
            }
            catch (Exception exc)
            {
                logger.Error(exc, "Error during security check on session change");
            }

            try
            {
                idleMonitor?.HandleSessionChange(sessionChangedArguments.ReasonCode);
            }
            catch (Exception exc)
            {
                logger.Error(exc, "Error forwarding session change event to idle monitoring service");
            }
        }

        /// <summary>
        /// Unlike StopService, this only ends client waits and blocks until the VPN process is
        /// terminated.
        /// </summary>
        public void OnShutdown(HostControl hostControl)
        {
            logger.Info("Service is being shut down...");

            clientWaitCancellation.Cancel();
            vpnProcessController.Terminate("Service is being shut down").GetAwaiter().GetResult();
        }

        /// <summary>
        /// Compares status names as strings; any status other than LoggedIn counts as logged out.
        /// </summary>
        async Task<bool> IsUserLoggedOut()
        {
            string loginAfterLaunchStatus = (await loginSessionHandler.GetLoginStatus()).Status.ToString();

            if (loginAfterLaunchStatus != LoginStatus.LoggedIn.ToString())
            {
                logger.Info("User is logged out, reconnect cancelled.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Static, with its own event log logger. It needs no running instance, and a false result
        /// and an exception are both only logged.
        /// </summary>
        public static void LogoutOnUninstall()
        {
            var uninstallLogger = LogManager.GetLogger("eventlog");

            try
            {
                if (!ServiceLogoutHelper.LogoutFromService())
                {
                    uninstallLogger.Error("Failed to logout during uninstall.");
                }
            }
            catch (Exception exc)
            {
                uninstallLogger.Error(exc, "Failed to logout during uninstall: ");
            }
        }
    }
}
