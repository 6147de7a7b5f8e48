/*
 * Runs the background service that owns VPN, DNS, kill switch and SDP channel state, with its
 * parts taken from the dependency container of a local Kestrel web host. StartService prepares
 * crash dumps and packet filtering, then runs OnStart on the thread pool. OnStart fills the
 * fields, wires callbacks for config changes, protocol changes, client failures and modern
 * standby, then registers three IPC handler interfaces before starting the IPC server. Power
 * events from Topshelf and from modern standby both reach OnSuspend and OnResume, which run
 * through one SuspendCoordinator. StopService and OnShutdown tear state down, and any field set in
 * OnStart stays null until OnStart gets that far.
 */
using DorlaTor.Core.Vpn;
using DorlaTor.Core.Snowplow;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Extensions;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using System.Security.Principal;
using DorlaTor.Core;
using System.Threading;
using Topshelf;
using System;
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text;
using NLog;
using NLog.Web;
using System.Linq;
using DorlaTor.Core.Sdp;
using DorlaTor.Service;
using DorlaTor.Core.NamedPipesIpc;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Netfilter;
using SnowplowReporting;
using xdrevBackDcpXMW95Zp;
using static DorlaTor.Service.ProcessExtensions;

namespace ServiceHost
{
    public class VpnHostService
    {
        private static Logger Log {get;set;}
		private SessionRestorer sessionRestorer {get;set;}
		private ProfileStore profileStore {get;set;}
		private DnsManager dnsManager {get;set;}
		private AgentUpdater agentUpdater {get;set;}
		private ClientConnectionMonitor clientMonitor {get;set;}
		private LogsCleaner logsCleaner {get;set;}
		private NetworkMonitor networkMonitor {get;set;}
		private KillSwitch killSwitch {get;set;}
		private DnsLeakFixer dnsLeakFixer {get;set;}
		/// <summary>
		/// Set only when the OS check passed and StartFiltering returned true, so StopService calls
		/// StopFiltering only for filtering this instance started.
		/// </summary>
		private bool filteringStarted = false;
        /// <summary>
        /// Replaced each time WaitClientConnected blocks. StopService, OnSuspend and OnShutdown
        /// cancel whichever instance is current, which ends that wait.
        /// </summary>
        private CancellationTokenSource clientWaitCts;
        private readonly SuspendCoordinator suspendCoordinator;
        /// <summary>
        /// Flips on every simulated PowerStatusChange so simulated events alternate: Suspend first,
        /// then ResumeSuspend, then Suspend again.
        /// </summary>
        private bool simulatedResumeNext = false;
        private IWebHost webHost;
        /// <summary>
        /// Carries the decision to reconnect across sleep. OnSuspend can set it, OnResumeAsyncImpl
        /// can overwrite it, and it is cleared only after the VPN reaches Connected following a
        /// resume.
        /// </summary>
        private bool reconnectVpnOnAwake = false;
        private VpnConnectionService vpnConnectionService;
        private Identity.ConnectionSettingsService connectionSettings;
        private LoginManager loginManager;
        private ReconnectState reconnectState;
        private IAgentUpdatesSvc agentUpdatesSvc;
        private PowerEventHandler powerEventHandler;
        private SdpChannel sdpChannel;
        private Bootstrapper bootstrapper;

        static VpnHostService()
        {
            Log = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Only these two fields exist from construction. Every field resolved from the container
        /// stays null until OnStart assigns it, which is why OnSessionChanged polls before using
        /// them.
        /// </summary>
        public VpnHostService()
        {
            suspendCoordinator = new SuspendCoordinator();
            clientWaitCts = new CancellationTokenSource();
        }
        /// <summary>
        /// Failure to create the folder is only logged, so service start continues without it.
        /// </summary>
        private void SetupCrashDumps()
        {
            try
            {
                var crashDumps = DorlaTorProcess.GetAppDataDirectory("CrashDumps");
                if (!System.IO.Directory.Exists(crashDumps))
                {
                    System.IO.Directory.CreateDirectory(crashDumps);
                }
            }
            catch (Exception e) { Log.Warn(e, "Failed to create crash dumps folder"); }
        }

        /// <summary>
        /// Runs the synchronous setup first and then returns without waiting for OnStart. A fault
        /// in OnStart is only logged as Fatal, and the service keeps running with whatever fields
        /// were assigned by then.
        /// </summary>
        public void StartService()
        {
            SetupCrashDumps();
            if (WinVersions.IsWin7OrHigher)
            {
                filteringStarted = NetfilterManager.StartFiltering();
            }

            // Registers the code pages provider so legacy code page encodings become available to
            // Encoding.GetEncoding on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            ShutdownHooks.xuBaP3S2V7(StopService);
            
            Task.Run(() => OnStart()).ContinueWith( t => Log.Fatal(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        private void ClientMonitor_ConnectionFailed(object sender, EventArgs e)
        {
            OnClientConnectionFailed(false);
        }
        /// <summary>
        /// isTimeout only chooses the word used in the log messages, and the one caller passes
        /// false. One catch covers every step, so the first call that throws skips the rest.
        /// </summary>
        private void OnClientConnectionFailed(bool isTimeout)
        {
            var disconnectReason = isTimeout ? "timeout" : "switch";
            try
            {
                Log.Warn("Client connection " + disconnectReason + " - disconnecting vpn connections and reverting ip routes");
                
                // Passes true as the first argument, whereas StopService passes false to the same
                // two calls.
                profileStore.pPeSTHt6vye(true, true);
                dnsManager.pPeSTHt6vye(true, true);
                AgentUpdater.dlMVlqx5s8();

                killSwitch.n216tIb0Hj();
                
                dnsLeakFixer.HXkabC3W1h();
            }
            catch (Exception e)
            {
                Log.Error(e, "Unexpected exception while handling client connection " + disconnectReason + ".");
            }
        }

        /// <summary>
        /// Acts only while the connection is in neither the Connected nor the Disconnected state.
        /// It runs TOhY2mB1Uv and then P2ZYe6uevc with the last attempted network, the auto flag
        /// and the newly read ProtocolType.
        /// </summary>
        private void SettingsService_ProtocolTypeChanged(object sender, EventArgs e)
        {  
            var settingsSvc = (Identity.ConnectionSettingsService)sender;
            if (vpnConnectionService.ConnectionState.IsAnyOf(ConnectionStates.Connected, ConnectionStates.Disconnected))
            {
                return;
            }

            var (latestAttemptedNetworkId, latestAttemptedNetworkName, isAuto, _) = vpnConnectionService.GetLastUsedNetworkIdAndName();
            // ContinueWith has no continuation options, so the second call runs whether or not the
            // first task faulted. The returned task is not awaited.
            ConnectionOrchestrator.TOhY2mB1Uv(vpnConnectionService, "SettingsService_ProtocolTypeChanged")
                .ContinueWith(async t => await ConnectionOrchestrator.P2ZYe6uevc(vpnConnectionService, latestAttemptedNetworkId, settingsSvc.nY8SSWjIJWE().ProtocolType, isAuto, "SettingsService_ProtocolTypeChanged"));
        }

        /// <summary>
        /// Resolves the call invoker and the TRpc implementation, then registers that instance
        /// under typeof(TRpc). GetRequiredService throws if either is not registered.
        /// </summary>
        public void RegisterIpcHandler<TRpc>(IServiceProvider sp) where TRpc : class
        {
            var rpcServices = sp.GetRequiredService<IServerCallInvoker>();
            var rpcSvc = sp.GetRequiredService<TRpc>();
            rpcServices.RegisterCallHandler(typeof(TRpc), rpcSvc);
        }

        public void StopService()
        {
            try
            {
                Log.Info("Stop sequence initiated.");
                // Cancelled first so any thread blocked in WaitClientConnected is released before
                // teardown begins.
                clientWaitCts.Cancel();

                // Has its own catch so a helper service failure does not stop the rest of the
                // sequence. Failures in later steps jump to the outer catch and skip everything
                // after them.
                try
                {
                    var serviceStopped = DorlaTor.Core.Misc.ServiceHelper.StopServiceByName(DorlaTorProcess.HelperServiceName);
                    Log.Info($"HelperService stop initiated: {serviceStopped}");
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to stop helper service.");
                }

                Log.Info("Disconnecting vpn connections and reverting ip routes.");
                
                profileStore.pPeSTHt6vye(false, true);
                dnsManager.pPeSTHt6vye(false, true);

                killSwitch.n216tIb0Hj();
                
                dnsLeakFixer.HXkabC3W1h();

                AgentUpdater.dlMVlqx5s8();
                
                Log.Info("Stopping logs cleaner");
                logsCleaner.Stop();
                // Waits at most 2000 ms for the restorer task. On timeout it only logs and moves
                // on, and the task itself is not cancelled.
                if (!DnsPolicyRestorer.zUJaEX4o59().Wait(2000))
                {
                    Log.Warn("SmartMultiHomedNameResolution policy original value was NOT restored in time");
                }

                Log.Info("webHost stopping");
                // Blocks until the host stops. This ends the RunAsync started in OnStart.
                webHost.StopAsync().GetAwaiter().GetResult();
                Log.Info("webHost stopped");
                
                if (filteringStarted)
                {
                    NetfilterManager.StopFiltering();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Builds and starts the host, resolves components, wires callbacks, starts IPC, may run
        /// the boot updater, then starts the helper service. The order matters because callbacks
        /// use fields assigned earlier in this method.
        /// </summary>
        private async Task OnStart()
        {
            var webHostBuilder = new WebHostBuilder();
            // Picks a free port in 25230–25330 and stores it. If storing fails, the port read back
            // from storage is used instead and may differ from the free one found.
            var availablePort = Utils.GetFreePort(25230, 25330);
            if (!DorlaTorProcess.StoreServiceTcpPort(availablePort))
            {
                Log.Warn("Unable to save tcp port!");
                availablePort = DorlaTorProcess.GetServiceTcpPort();
            }
            Log.Info($"LISTENING on tcp://localhost:{availablePort}");

            webHostBuilder
                .UseKestrel(options =>
                {
                    // Listens on loopback only and accepts HTTP/2 only on that port.
                    options.ListenLocalhost(availablePort, o => o.Protocols = HttpProtocols.Http2);
                })
                .UseContentRoot(System.IO.Directory.GetCurrentDirectory())
                .ConfigureLogging(logging =>
                {
                    // Clears the default providers so that only NLog, added just below, receives
                    // host logs, at every level from Trace upward.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                })
                .UseNLog()
                .UseStartup<DorlaTor.Host.Startup>();

            webHost = webHostBuilder.Build();

            Autorun.InitSingleton(path: Utils.GetUiExePath());

            var svcProvider = webHost.Services;
            var iipcServer = svcProvider.GetRequiredService<IIpcServer>();
            // Resolved without keeping the result, so the container builds these objects during
            // startup and not on first use.
            svcProvider.GetRequiredService<IOsquerySvc>();
            svcProvider.GetRequiredService<SnowplowReporter>();

            sdpChannel = svcProvider.GetRequiredService<SdpChannel>();
            sessionRestorer = svcProvider.GetRequiredService<SessionRestorer>();
            killSwitch = svcProvider.GetRequiredService<KillSwitch>();
            dnsLeakFixer = svcProvider.GetRequiredService<DnsLeakFixer>();
            svcProvider.GetRequiredService<LocalStore>();

            powerEventHandler = svcProvider.GetRequiredService<PowerEventHandler>();
            // Registers the two modern standby callbacks. They lead into the same OnSuspend and
            // OnResume paths as OnPowerEvent.
            powerEventHandler.yuRbOpvQab(OnModernStandby);
            powerEventHandler.iQWbPBZHGJ(OnResumeAutomatic);

            profileStore = svcProvider.GetRequiredService<ProfileStore>();
            profileStore.sI4xVeaHQG(ServiceSettings.Instance.RasReconnectDelay);
            agentUpdater = svcProvider.GetRequiredService<AgentUpdater>();
            dnsManager = svcProvider.GetRequiredService<DnsManager>();

            DnsResolverHandler dns = svcProvider.GetRequiredService<DnsResolverHandler>();
            svcProvider.GetRequiredService<ConfigSource>().UA8x9JNrcd((s, args) =>
            {
                dns.NkcOuMs5q(args.EbOxvLd6oU().Select(ip => IPAddress.TryParse(ip, out var ipAddress) ? ipAddress : null).ToArray());
                // An unset IsNetworkKillSwitchEnabled counts as false.
                killSwitch.VOn6OdW0eY(ServiceSettings.Instance.IsNetworkKillSwitchEnabled ?? false);
                dnsManager.VqM6s83Vuw(args.iv5xrNjQvt());
                profileStore.VPoxIggsnD(args.e7hxjEoKGw());
            });

            reconnectState = svcProvider.GetRequiredService<ReconnectState>();
            connectionSettings = svcProvider.GetRequiredService<Identity.ConnectionSettingsService>();
            vpnConnectionService = svcProvider.GetRequiredService<VpnConnectionService>();
            loginManager = svcProvider.GetRequiredService<LoginManager>();

            connectionSettings.mlLrvbp5Xu(SettingsService_ProtocolTypeChanged);

            agentUpdatesSvc = svcProvider.GetRequiredService<IAgentUpdatesSvc>();
            bootstrapper = svcProvider.GetRequiredService<Bootstrapper>();

            clientMonitor = svcProvider.GetRequiredService<ClientConnectionMonitor>();
            // Built directly with the file pattern "service_*.log" and not taken from the
            // container. StopService stops it.
            logsCleaner = new LogsCleaner("service_*.log");
            logsCleaner.Start();

            networkMonitor = svcProvider.GetRequiredService<NetworkMonitor>();
            networkMonitor.AfvC40U5Zf();
            clientMonitor.gCEdDOfDVH(ClientMonitor_ConnectionFailed);

            RegisterIpcHandler<ISvcToUiHub>(svcProvider);
            RegisterIpcHandler<ILoginSvc>(svcProvider);
            RegisterIpcHandler<IVpnSvc>(svcProvider);

            // Starts only after the three handlers are registered, so early calls find a handler.
            iipcServer.Start();

            // The run task is discarded. StopService ends it through StopAsync.
            _ = webHost.RunAsync();
            
            if (DorlaTorProcess.ShouldAgentUpdateOnBoot(Utils.GetCurrentAppVersion))
            {
                // Awaited, so the helper service below starts only after the installer task
                // completes.
                await agentUpdatesSvc.ExecuteInstaller();
            }
 
            // Grants START access on the "{ProductName}.service" service to everyone, and calling
            // this before the helper start keeps that order.
            DorlaTor.Core.Misc.ServiceHelper.AllowServiceRightsForEveryone($"{DorlaTorProcess.ProductName}.service", ServiceAPIHelper.ServiceAccessRights.START);
            try 
            {
                // A failed start is only logged, and OnStart still completes.
                var serviceStarted = DorlaTor.Core.Misc.ServiceHelper.StartServiceByName(DorlaTorProcess.HelperServiceName);
                Log.Info($"Helper service start result: {serviceStarted}. HelperServiceName: {DorlaTorProcess.HelperServiceName}");
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to start helper service.");
            }
        }

        private void OnModernStandby()
        {
            Log.Info("ModernStandby started");
            OnSuspend();
        }

        private async void OnResumeAutomatic()
        {
            Log.Info("ModernStandby finished");
            OnResume();
        }

        /// <summary>
        /// Returns true only when clientMonitor.RYrdvjtXwY() is false. Otherwise it blocks in
        /// clientMonitor.WaitClientConnected and returns false whatever that reports. The wait ends
        /// on the new clientWaitCts or on ct, and the linked source is disposed on exit.
        /// </summary>
        private bool WaitClientConnected(CancellationToken ct = default)
        {
            if (clientMonitor.RYrdvjtXwY())
            {
                clientWaitCts = new CancellationTokenSource();
                using var cts = LinkedCancellation.Create(clientWaitCts.Token, ct);

                Log.Info("Client app is not running, waiting for it to connect...");
                if (!clientMonitor.WaitClientConnected(cts))
                {
                    return false;
                }

                Log.Info("Finished waiting for client app");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hands the work to suspendCoordinator.AQgSz5asrv and waits for it at most 1500 ms. After
        /// that it returns, and the work may still be running.
        /// </summary>
        private void OnSuspend()
        {
            var suspendBeganAt = DateTime.Now;

            suspendCoordinator.AQgSz5asrv(() =>
            {
                // Releases any resume-time wait for the client so it cannot hold up suspend.
                clientWaitCts.Cancel();

                // Take(1) yields the current state, and the call blocks until that value arrives.
                var currentVpnState = vpnConnectionService.CurrentAndFutureConnectionStates.Take(1).GetAwaiter().GetResult();
                // The flag becomes true when reconnectState.GwMNSCJvKq() is true or the VPN is
                // Connected or Connecting. This block never sets it to false, so a true value left
                // from an earlier cycle remains.
                if (reconnectState.GwMNSCJvKq() ||
                    currentVpnState.IsAnyOf(VPNConnectionState.Connected, VPNConnectionState.Connecting))
                {
                    reconnectVpnOnAwake = true;
                    reconnectState.TpoNHteYkv(false);
                }
                
                Log.Trace($"_reconnectVpnOnAwake = {reconnectVpnOnAwake}");

                sdpChannel.TriggerClose();
                Log.Trace($"SdpChannel.TriggerClose();");
                
                Telemetry.MufDDh4rjC(SnowplowEvent.BuildSystemEvent("system|sleep"));
                
                // Measures the time since suspend began. The log text calls 2 seconds the window
                // the OS allows, and a longer run is only logged.
                if (DateTime.Now - suspendBeganAt > TimeSpan.FromSeconds(2))
                    Log.Warn("Suspend task completed execution, however it finished AFTER OS resumed from sleep. This might lead to unexpected issues - please review the code executing in OnSuspend and make sure it always completes under 2 seconds.");
                else Log.Trace($"Suspend task completed execution in the 2 seconds timeframe imposed by the OS.");
            }).Wait(1500);
        }

        private void OnResume() => suspendCoordinator.OnResume(OnResumeAsyncImpl);

        /// <summary>
        /// Each ThrowIfCancellationRequested throws OperationCanceledException at that step when
        /// the coordinator cancels the token, leaving later steps undone.
        /// </summary>
        private async Task OnResumeAsyncImpl(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            dnsLeakFixer.HXkabC3W1h();

            token.ThrowIfCancellationRequested();
            // When WaitClientConnected returns false, the value saved at suspend is replaced by
            // connectionSettings.sC5SS1QMbX4(true).
            if (!WaitClientConnected(token))
            {
                reconnectVpnOnAwake = connectionSettings.sC5SS1QMbX4(true);
                Log.Debug($"Fast startup detected, _reconnectVpnOnAwake = {reconnectVpnOnAwake}");
            }

            token.ThrowIfCancellationRequested();

            // When not authenticated, it returns before any session, SDP or VPN step, and
            // reconnectVpnOnAwake keeps its value.
            var loginCallResult = await loginManager.GetLoginStatus();
            if (loginCallResult.Status != LoginStatus.AUTHENTICATED)
            {
                Log.Info("User is logged out, reconnect cancelled.");
                return;
            }

            sessionRestorer.MEuV3dJBIJ();
            token.ThrowIfCancellationRequested();
            
            await ConnectionOrchestrator.TOhY2mB1Uv(vpnConnectionService, "OnResume");
            token.ThrowIfCancellationRequested();

            // When an update runs, the awake event is sent and the method returns, skipping the
            // SDP reopen and the reconnect.
            if (await agentUpdatesSvc.PerformAutoUpdateIfRequired())
            {
                Log.Info("Performing auto update on session unlock after sleep.");
                Telemetry.MufDDh4rjC(SnowplowEvent.BuildSystemEvent("system|awake"));
                return;
            }

            token.ThrowIfCancellationRequested();
            // OnSuspend triggered a close. Waiting for that close to finish before TriggerOpen
            // keeps the reopen from overlapping it.
            await sdpChannel.WaitForCloseIndefinitely(token);

            token.ThrowIfCancellationRequested();
            sdpChannel.TriggerOpen();
            var sdpChainOpen = await sdpChannel.WhenOpened(token);

            // Second attempt: waits for close again, rechecks login, restores the session, runs
            // TOhY2mB1Uv and the update check, then reopens with TriggerRequireReopen. The result
            // of this attempt decides whether to reconnect.
            if (!sdpChainOpen)
            {
                Log.Warn("Failed to open SDP channel while waking up from sleep.");
                token.ThrowIfCancellationRequested();
                await sdpChannel.WaitForCloseIndefinitely(token);

                token.ThrowIfCancellationRequested();
                loginCallResult = await loginManager.GetLoginStatus();
                if (loginCallResult.Status != LoginStatus.AUTHENTICATED)
                {
                    Log.Info("User is logged out, Sdp Reopen on awake canceled.");
                    return;
                }

                token.ThrowIfCancellationRequested();
                sessionRestorer.MEuV3dJBIJ();
                token.ThrowIfCancellationRequested();

                await ConnectionOrchestrator.TOhY2mB1Uv(vpnConnectionService, "OnResume");
                token.ThrowIfCancellationRequested();

                Log.Info("Checking if auto update required on session unlock after sleep.");
                if (await agentUpdatesSvc.PerformAutoUpdateIfRequired())
                {
                    Log.Info("Performing auto update on session unlock after sleep.");
                    Telemetry.MufDDh4rjC(SnowplowEvent.BuildSystemEvent("system|awake"));
                    return;
                }

                token.ThrowIfCancellationRequested();
                await sdpChannel.WaitForCloseIndefinitely(token);

                token.ThrowIfCancellationRequested();
                await sdpChannel.TriggerRequireReopen(null);
                sdpChainOpen = await sdpChannel.WhenOpened(token);
            }

            // Sent once on every path that reaches this point, even when the SDP channel failed
            // both attempts.
            Telemetry.MufDDh4rjC(SnowplowEvent.BuildSystemEvent("system|awake"));

            // Reconnects only when a reconnect was wanted and the channel opened. If the channel
            // failed, the flag stays set.
            if (reconnectVpnOnAwake && sdpChainOpen)
            {
                Log.Info("Connecting to vpn after sleep.");
                await ConnectionOrchestrator.wUIYb5BZB6(vpnConnectionService, "OnResume");

                Log.Info("Waiting for connect after sleep.");
                // Task.Delay(-1, token) never finishes on its own and only ends as cancelled, so
                // this waits for the first Connected state or cancellation. WhenAny does not throw
                // on the cancelled task.
                await Task.WhenAny(vpnConnectionService.CurrentAndFutureConnectionStates.Where(state => state == VPNConnectionState.Connected).FirstAsync().ToTask(), Task.Delay(-1, token));

                // The flag is cleared only when Connected won the race, so a cancelled resume
                // leaves the reconnect pending.
                if (!token.IsCancellationRequested)
                {
                    Log.Info("Vpn finally connected after sleep.");
                    reconnectVpnOnAwake = false;
                }
            }
        }

        /// <summary>
        /// Maps Topshelf power events onto OnSuspend and OnResume and always returns true. Event
        /// codes outside the two groups are only logged.
        /// </summary>
        public bool OnPowerEvent(HostControl hostControl, PowerEventArguments arg)
        {
            Log.Info("OnPowerEvent " + arg.EventCode.ToString());

            var eventCode = arg.EventCode;
            // With simulation on, each PowerStatusChange becomes Suspend or ResumeSuspend in turn,
            // starting with Suspend.
            if (Troubleshooting.SimulatePowerEvents() && arg.EventCode == PowerEventCode.PowerStatusChange)
            {
                eventCode = simulatedResumeNext ? PowerEventCode.ResumeSuspend : PowerEventCode.Suspend;
                simulatedResumeNext = !simulatedResumeNext;
            }

            if (eventCode == PowerEventCode.QuerySuspend ||
                eventCode == PowerEventCode.Suspend)
            {
                Log.Info("S3 Standby started");
                OnSuspend();
            }

            if (eventCode == PowerEventCode.ResumeSuspend ||
                eventCode == PowerEventCode.ResumeCritical ||
                eventCode == PowerEventCode.ResumeAutomatic)
            {
                Log.Info("S3 Standby completed");
                OnResume();
            }

            return true;
        }

        /// <summary>
        /// Runs as async void, and the try block catches exceptions from the awaited steps.
        /// SessionUnlock and every code other than SessionLogon do nothing.
        /// </summary>
        public async void OnSessionChanged(SessionChangedArguments arg)
        {
            try
            {
                Log.Info("OnSessionChange: " + arg.ReasonCode.ToString());
                switch (arg.ReasonCode)
                {
                    case SessionChangeReasonCode.SessionUnlock:
                        break;
                    case SessionChangeReasonCode.SessionLogon:
                        SecurityIdentifier winIdentity = GetCurrentWinUserSid();
                        // A null SID ends handling for this logon.
                        if (winIdentity.IsNullSid())
                        {
                            Log.Warn($"Failed to get user sid at logon");
                            break;
                        }
                        Log.Info("Windows user logged on: " + winIdentity.Value);

                        // Polls every 1000 ms, with no upper bound, until OnStart has assigned
                        // these three fields.
                        while (bootstrapper == null || vpnConnectionService == null || loginManager == null)
                        {
                            Log.Info("Service is not fully initialized, waiting...");
                            await Task.Delay(1000);
                        }

                        // When the stored value is null, the ?. yields null and the comparison
                        // counts the user as new. That path runs TOhY2mB1Uv and then logs in with
                        // the new SID.
                        if (winIdentity.Value != bootstrapper.dj4HXUn6G6()?.wKaaUPJJfN())
                        {
                            Log.Info("New user " + winIdentity.Value + " logged in, forcing disconnect. Previous SID: " + bootstrapper.dj4HXUn6G6()?.wKaaUPJJfN());
                            await ConnectionOrchestrator.TOhY2mB1Uv(vpnConnectionService, "OnSessionChanged");
                            await loginManager.AutoLoginWithSid(winIdentity);
                        }
                        else if (connectionSettings.sC5SS1QMbX4(true))
                        {
                            Log.Info("AfterLogin: initiating connect due to " + ((bool)connectionSettings.nY8SSWjIJWE().AlwaysOnEnabled ? "AlwaysOn" : "ConnectOnLaunch"));
                            await ConnectionOrchestrator.qX4YdFGLGh(vpnConnectionService, "OnSessionChanged");
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Cancels any client wait first, then blocks until TOhY2mB1Uv completes.
        /// </summary>
        public void OnShutdown(HostControl hostControl)
        {
            Log.Info("Service is being shut down...");
            clientWaitCts.Cancel();
            ConnectionOrchestrator.TOhY2mB1Uv(vpnConnectionService, "OnShutdown").GetAwaiter().GetResult();
        }
    }
}
