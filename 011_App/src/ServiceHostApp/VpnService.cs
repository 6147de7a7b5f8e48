/*
 * Runs the service's lifecycle under the Topshelf host. Start registers StopService with
 * ServiceStopCoordinator and launches InitializeAsync in the background, which builds a
 * dependency-injection container, resolves components into fields, wires event handlers and starts
 * the IPC server. Host power and session events, plus modern standby callbacks, are sent to
 * OnSuspend and OnResume, which run their work through powerTaskQueue. StopService and OnShutdown
 * cancel the shared cancellationSource and terminate the VPN connection, and StopService also
 * unwinds routes, firewall state and loaded components. Most fields stay null until
 * InitializeAsync reaches them, so every handler relies on initialization having progressed far
 * enough.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DeviceContextHost;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;
using DorlaTor.Service;
using Topshelf;

namespace ServiceHostApp
{
  public class VpnService
  {
    private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

    private paSE2fk9Yichkd09yIS networkResetter;

    private zhBqU3UR2t2KCJrOIDZ hostRoutes;

    private ldWd66At3blomT2qKR1 routeManager;

    private QiKnUHM7lqt5vpsthkZa clientMonitor;

    private LogsCleaner logsCleaner;

    private O53CUdegkcaffBF2JQy deviceStateMonitor;

    private KillSwitchManager killSwitch;

    private LanBlockerController lanBlocker;

    private MvFK1ZCYE7PvEbXrpZd firewallRules;

    /// <summary>
    /// Set only on Windows 7 or higher, from the result of NetfilterRuleManager.Initialize;
    /// StopService calls NetfilterRuleManager.Shutdown only when this is true.
    /// </summary>
    private bool isNetfilterInitialized;

    /// <summary>
    /// Created in the constructor, so it exists before any power event arrives; OnSuspend queues
    /// work with Mkrsbl8WYG and OnResume with DMFsNjMfEI.
    /// </summary>
    private readonly mZ33oBsj1wI5ZOVPHHt powerTaskQueue;

    /// <summary>
    /// Flipped on each PowerStatusChange while power events are simulated, so successive events
    /// alternate between Suspend and ResumeSuspend.
    /// </summary>
    private bool isSimulatedSuspended;

    private Y2yED0w5DwUogcHLRDJ vpnConnectionManager;

    private W3jXj0MU1B9YmTtIjK1C loginService;

    private PowerNotifier modernStandbyMonitor;

    private YarkonEventReporter clientAgent;

    private SdpChannel sdpChannel;

    private kWFfhIRkv7NG3Trlh5H sdpV2;

    private TG0o15Pl7H1kvTb1RIk processProtection;

    private GEp3XAMAMIxdj7W3MgBe dpcService;

    private NuBb3Q5jUxbpOK5plKN sessionSecurityCheck;

    /// <summary>
    /// Shared cancellation for long waits: StopService, OnSuspend and OnShutdown cancel it, while
    /// CheckClientRunning and WaitClientConnected replace it with a new source. A token taken
    /// before a replacement stays tied to the old source.
    /// </summary>
    private CancellationTokenSource cancellationSource;

    private rNgvFGvw79LsvcCHQCN serviceContextEvents;

    private eESeOLVnQjL0vn1sySn backgroundMonitor;

    private G7ZnXCMmym6X0BJ0FnhY statusMonitor;

    private TenantInfoManager tenantInfoStore;

    private UserConfigManager userConfigManager;

    private GlobalConfigManager globalConfigManager;

    private SwgConfigManager swgConfigManager;

    private zbVP0nUvKqWI1KwoXMB swgManager;

    private IIpcServer ipcServer;

    private IServerCallInvoker serverCallInvoker;

    private QCF7NVMUK2eo5LyUN0jO apiClient;

    private OCbmXMXYI15WeKperRj userLanguageStore;

    private IAgentUpdatesSvc agentUpdatesSvc;

    private KG6BUdMdHqKg2yWBS4v idleMonitoringService;

    public static bool IsProcessInitialized = true;

    public static Stopwatch UptimeStopwatch = Stopwatch.StartNew();

    /// <summary>
    /// Created stopped; ResumeAsync calls Start on every resume without Reset, so elapsed time adds
    /// up across resumes.
    /// </summary>
    public static Stopwatch ResumeStopwatch = new Stopwatch();

    private ISvcToUiHubEx svcToUiHub;

    /// <summary>
    /// Only the power queue and the cancellation source are created here; InitializeAsync assigns
    /// every other field.
    /// </summary>
    public VpnService()
    {
      powerTaskQueue = new mZ33oBsj1wI5ZOVPHHt();
      cancellationSource = new CancellationTokenSource();
    }

    /// <summary>
    /// Any failure is logged as a warning and does not stop startup.
    /// </summary>
    private void CreateCrashDumpsFolder()
    {
      try
      {
        string crashDumpsFolder = DorlaTorProcess.GetAppDataDirectory("CrashDumps");
        if (!System.IO.Directory.Exists(crashDumpsFolder))
        {
          System.IO.Directory.CreateDirectory(crashDumpsFolder);
        }
      }
      catch (Exception exc)
      {
        logger.Warn(exc, "Failed to create crash dumps folder");
      }
    }

    /// <summary>
    /// Returns true at once while InitializeAsync runs on the thread pool. A fault there is only
    /// logged as Fatal, so the host treats the service as started even when later fields were never
    /// assigned.
    /// </summary>
    public bool Start(HostControl _hostControl)
    {
      CreateCrashDumpsFolder();
      // Registers the code-page encodings so Encoding.GetEncoding can resolve legacy code pages on
      // .NET Core.
      System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
      // Registered before initialization starts, so a stop request can reach StopService while
      // fields are still null.
      ServiceStopCoordinator.RegisterStopWait(StopService);
      Task.Run((Func<Task>)InitializeAsync).ContinueWith(delegate (Task t)
      {
        logger.Fatal(t.Exception);
      }, TaskContinuationOptions.OnlyOnFaulted);
      return true;
    }

    private void OnClientConnectionTimeout(object sender, EventArgs e)
    {
      logger.Warn("STUBBED OUT CLIENT CONNECTION TIMEOUT");
    }

    private void OnClientSwitched(object sender, EventArgs e)
    {
      HandleClientConnectionLoss(false);
    }

    /// <summary>
    /// All steps share one try, so the first exception skips the remaining steps and is logged.
    /// isTimeout only picks the word used in the log: true gives "timeout", false gives "switch".
    /// </summary>
    private void HandleClientConnectionLoss(bool isTimeout)
    {
      string resultStr = (isTimeout ? "timeout" : "switch");
      try
      {
        logger.Warn("Client connection " + resultStr + " - disconnecting vpn connections and reverting ip routes");
        hostRoutes.hb1MZrajUIH(null);
        // Called statically on the type, not through the routeManager field.
        ldWd66At3blomT2qKR1.d4FAhRGL0G();
        killSwitch.VWtULdMmSx();
        lanBlocker.fGaffs0kpL();
        firewallRules.qYIC2kxPcw();
      }
      catch (Exception exc)
      {
        logger.Error(exc, "Unexpected exception while handling client connection " + resultStr + ".");
      }
    }


    /// <summary>
    /// The sender is cast to OCbmXMXYI15WeKperRj, so raising this event with any other sender type
    /// throws InvalidCastException. The handler is attached through userLanguageStore.sDwtkZNhkB in
    /// InitializeAsync.
    /// </summary>
    private void OnUserSettingsChanged(object sender, EventArgs e)
    {
      OCbmXMXYI15WeKperRj cfg = (OCbmXMXYI15WeKperRj)sender;
      vpnConnectionManager.SelectProtocol(cfg.Q5YM4EBSKOn().ProtocolType);
    }

    /// <summary>
    /// Resolves both the invoker and THandler from the container and registers the instance under
    /// typeof(THandler), so the interface type is the key. GetRequiredService throws when either
    /// type is not registered.
    /// </summary>
    public void RegisterIpcHandler<THandler>(IServiceProvider container_server) where THandler : class
    {
      IServerCallInvoker serverCallInvoker = ServiceProviderServiceExtensions.GetRequiredService<IServerCallInvoker>(container_server);
      THandler requiredService = ServiceProviderServiceExtensions.GetRequiredService<THandler>(container_server);
      serverCallInvoker.RegisterCallHandler(typeof(THandler), requiredService);
    }

    /// <summary>
    /// Registered with ServiceStopCoordinator at Start, so it can run before InitializeAsync has
    /// assigned the fields; a null field then throws and is caught by the outer catch, which skips
    /// every later step.
    /// </summary>
    public void StopService()
    {
      try
      {
        logger.Info("Stop sequence initiated.");
        ipcServer.Stop();
        // Cancelling here also ends any wait that WaitClientConnected linked to this source.
        cancellationSource.Cancel();
        logger.Info("Split Tunneling finalize before stoping the service.");
        try
        {
          // The helper service gets up to 5000 ms to stop; a timeout or an exception is only
          // logged, and the stop sequence continues.
          serverCallInvoker.BroadcastCallback(typeof(ICommonServiceCallbacks), "ServiceStopRequested");
          bool success = ServiceHelper.WaitServiceStopped(DorlaTorProcess.HelperServiceName, 5000);
          logger.Info($"HelperService stopped: {success}");
        }
        catch (Exception ex)
        {
          logger.Error(ex, "Failed to stop helper service.");
        }
        logger.Info("Disconnecting vpn connections and reverting ip routes.");
        // Termination starts first but is awaited only after the three calls below, so those calls
        // run while it is pending. An exception from the task surfaces at GetResult and jumps to
        // the outer catch.
        Task killSwitchTask = vpnConnectionManager.Terminate("Service stop");
        killSwitch.VWtULdMmSx();
        lanBlocker.fGaffs0kpL();
        firewallRules.qYIC2kxPcw();
        killSwitchTask.GetAwaiter().GetResult();
        ldWd66At3blomT2qKR1.d4FAhRGL0G();
        logger.Info("Stopping SdpChannel");
        // Close errors are caught here so that the components below are still unloaded.
        try
        {
          sdpChannel.TriggerClose();
          sdpChannel.WaitForClose();
          logger.Info("SdpChannel stopped");
        }
        catch (Exception ex2)
        {
          logger.Error(ex2, "Exception when trying to close sdp channel");
        }
        logger.Info("Unloading sdpv2");
        // sdpV2, processProtection and dpcService are each shut down and disposed in the same
        // order InitializeAsync started them. These calls have no local catch, so one failure
        // skips everything after it.
        sdpV2.hb1MZrajUIH().GetAwaiter().GetResult();
        sdpV2.Dispose();
        logger.Info("Unloading ProcessProtection");
        processProtection.YuaMZoqWrO7().GetAwaiter().GetResult();
        processProtection.Dispose();
        logger.Info("Unloading Dpc");
        dpcService.YuaMZoqWrO7().GetAwaiter().GetResult();
        dpcService.Dispose();


        logger.Info("Stopping logs cleaner");
        logsCleaner.Stop();
        clientAgent.StopReportingAsync().GetAwaiter().GetResult();
        logger.Info("Stopping .NET version moninoring");
        clientMonitor.Dispose();
        NetworkInterfaceProvider.Dispose();

        // Waits at most 2000 ms for this task; a timeout only logs a warning, while a faulted task
        // throws from Wait into the outer catch.
        if (!qJSBvolitYOAoSTc7WJ.NSxlnnvLYj().Wait(2000))
        {
          logger.Warn("SmartMultiHomedNameResolution policy original value was NOT restored in time");
        }

        // Runs last. The return inside its catch therefore ends the method just as falling through
        // would.
        if (isNetfilterInitialized)
        {
          try
          {
            logger.Info("Finalizing netfilter...");
            NetfilterRuleManager.Shutdown();
          }
          catch (Exception ex3)
          {
            logger.Error(ex3, "Failed to finalize Netfilter");
            return;
          }
          logger.Info("Netfilter finalized successfully");
        }
      }
      catch (Exception ex4)
      {
        logger.Error(ex4);
      }
    }

    /// <summary>
    /// When eByM76sJcdF() is true, this returns false and replaces cancellationSource with a new,
    /// uncancelled source.
    /// </summary>
    private bool CheckClientRunning()
    {
      if (clientMonitor.eByM76sJcdF())
      {
        cancellationSource = new CancellationTokenSource();
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns true only when eByM76sJcdF() is false. Otherwise it waits for the client through
    /// clientMonitor and returns false whether or not the wait succeeded; ResumeAsync treats false
    /// as the fast-startup path.
    /// </summary>
    private bool WaitClientConnected(CancellationToken ct = default(CancellationToken))
    {
      if (clientMonitor.eByM76sJcdF())
      {
        cancellationSource = new CancellationTokenSource();
        // Built from the new source's token and the caller's ct, then passed to the wait as a
        // CancellationToken. Either StopService, OnSuspend or the resume token can end the wait.
        LinkedCancellation linkedCts = LinkedCancellation.Create(cancellationSource.Token, ct);
        try
        {
          logger.Info("Client app is not running, waiting for it to connect...");
          if (!clientMonitor.WaitClientConnected((CancellationToken)linkedCts))
          {
            return false;
          }
          logger.Info("Finished waiting for client app");
          return false;
        }
        finally
        {
          // Disposed in finally, so it is released even when the wait throws.
          linkedCts.Dispose();
        }
      }
      return true;
    }

    /// <summary>
    /// The start time is captured before queuing, so the 2-second check includes time spent waiting
    /// in the queue. For example, queued work that finishes 2.3 s after suspendBeganAt logs the
    /// warning, and the caller has already returned at 1.5 s, since Wait(1500) ignores its result.
    /// </summary>
    private void OnSuspend()
    {
      DateTime suspendBeganAt = DateTime.Now;
      powerTaskQueue.Mkrsbl8WYG(delegate
      {
        // Cancels anything waiting on the shared source, such as a pending client wait from an
        // earlier resume.
        cancellationSource.Cancel();
        sdpChannel.UnsibscribeSocketException();
        clientAgent.ReportEvent(ReportingEvent.BuildSystemEvent("system|sleep"));
        DateTime now = DateTime.Now;
        if (now - suspendBeganAt > TimeSpan.FromSeconds(2.0))
        {
          logger.Warn("Suspend task completed execution, however it finished AFTER OS resumed from sleep. This might lead to unexpected issues - please review the code executing in OnSuspend and make sure it always completes under 2 seconds.");
        }
        else
        {
          logger.Trace("Suspend task completed execution in the 2 seconds timeframe imposed by the OS.");
        }
      }).Wait(1500);
    }

    /// <summary>
    /// Hands ResumeAsync to the queue, which supplies its CancellationToken, and returns without
    /// waiting.
    /// </summary>
    private void OnResume()
    {
      powerTaskQueue.DMFsNjMfEI(ResumeAsync);
    }

    /// <summary>
    /// Each ThrowIfCancellationRequested is a checkpoint: cancelling the token stops the sequence
    /// at the next one with OperationCanceledException. In that case, and on the early returns,
    /// IsResumingAfterSleep keeps the value set below.
    /// </summary>
    private async Task ResumeAsync(CancellationToken token)
    {
      logger.Debug("OnResume enty point");
      DateTime awakeStartTime = DateTime.Now;
      ResumeStopwatch.Start();
      token.ThrowIfCancellationRequested();
      sdpV2.QXMMZWHPJia();
      sdpChannel.TriggerDispose();
      logger.Trace("SdpChannel.TriggerDispose();");
      token.ThrowIfCancellationRequested();
      firewallRules.qYIC2kxPcw();
      token.ThrowIfCancellationRequested();
      // A false result takes the Launch path; a true result marks the manager as resuming and
      // reconnects with reason "awake".
      if (!WaitClientConnected(token))
      {
        logger.Debug("Fast startup detected, triggering Launch instead of Reconnect");
        // Any null along the chain, such as Q5YM4EBSKOn() returning null or ConnectOnLaunch being
        // unset, yields false, so the launch does not auto-connect.
        bool autoConnect = userLanguageStore.Q5YM4EBSKOn()?.ConnectOnLaunch?.Value ?? false;
        await vpnConnectionManager.Launch(autoConnect);
      }
      else
      {
        vpnConnectionManager.IsResumingAfterSleep = true;
        await vpnConnectionManager.Reconnect("awake");
      }
      token.ThrowIfCancellationRequested();
      // Every step after this needs a logged-in user.
      if (await IsLoggedOutAsync())
      {
        return;
      }
      networkResetter.FxxkHYbYGn();
      token.ThrowIfCancellationRequested();
      clientAgent.ReportEvent(ReportingEvent.BuildNetworkEvent("awake|disconnect|onAwake", "", "", null, null));
      token.ThrowIfCancellationRequested();
      // Blocks synchronously inside the async method. When an update is performed, the awake event
      // is reported and the rest of the resume is skipped.
      if (agentUpdatesSvc.PerformAutoUpdateIfRequired().GetAwaiter().GetResult())
      {
        logger.Info("Performing auto update on session unlock after sleep.");
        clientAgent.ReportEvent(ReportingEvent.BuildSystemEvent("system|awake"));
        return;
      }
      token.ThrowIfCancellationRequested();
      // Waits for the previous channel to finish closing before TriggerOpen starts a new one.
      sdpChannel.WaitForCloseIndefinitely(token);
      await sdpChannel.TriggerOpen(null);
      logger.Info("Triggered Open, waiting until SpdChannel is on Opened state");
      bool isSocketOpened = await sdpChannel.WhenOpened(token);
      logger.Info("Finished waiting SdpChannel opened");
      clientAgent.ReportEvent(ReportingEvent.BuildSystemEvent("system|awake"));
      if (await IsLoggedOutAsync())
      {
        return;
      }
      deviceStateMonitor.KFOM1ovsvl4();
      // The wait runs only when the socket opened and the VPN is neither Disconnected nor
      // Disconnecting. Task.Delay(-1, token) never completes unless the token is cancelled, so
      // WhenAny ends on either Connected or cancellation.
      if (vpnConnectionManager.CurrentConnectionState != VPNConnectionState.Disconnected && vpnConnectionManager.CurrentConnectionState != VPNConnectionState.Disconnecting && isSocketOpened)
      {
        logger.Info("Waiting for connect after sleep.");
        await Task.WhenAny(vpnConnectionManager.WhenInState(VPNConnectionState.Connected), Task.Delay(-1, token));
        if (!token.IsCancellationRequested)
        {
          // Convert.ToInt32 rounds to the nearest whole second, so 12.6 s is reported as 13.
          int timeTaken = Convert.ToInt32((DateTime.Now - awakeStartTime).TotalSeconds);
          logger.Info($"Vpn finally connected after sleep. (Time:{timeTaken}s)");
          clientAgent.ReportEvent(ReportingEvent.BuildAwakeConnectTimeEvent(timeTaken));
        }
      }
      vpnConnectionManager.IsResumingAfterSleep = false;
    }

    /// <summary>
    /// Always returns true. With simulation on, the first PowerStatusChange becomes Suspend and
    /// sets isSimulatedSuspended, and the next one becomes ResumeSuspend and clears it.
    /// QuerySuspend and Suspend lead to OnSuspend; the three resume codes lead to OnResume.
    /// </summary>
    public bool OnPowerEvent(HostControl _hostControl, PowerEventArguments arg)
    {
      logger.Info("OnPowerEvent " + arg.EventCode.ToString());
      PowerEventCode powerEvent = arg.EventCode;
      if (Troubleshooting.SimulatePowerEvents() && arg.EventCode == PowerEventCode.PowerStatusChange)
      {
        powerEvent = (isSimulatedSuspended ? PowerEventCode.ResumeSuspend : PowerEventCode.Suspend);
        isSimulatedSuspended = !isSimulatedSuspended;
      }
      try
      {
        // The field is null until InitializeAsync assigns it; the null-conditional call then skips
        // forwarding.
        idleMonitoringService?.kXGMwHhhPFX(powerEvent);
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Error forwarding power event to idle monitoring service");
      }
      if (powerEvent == PowerEventCode.QuerySuspend || powerEvent == PowerEventCode.Suspend)
      {
        logger.Info("S3 Standby started");
        OnSuspend();
      }
      if (powerEvent == PowerEventCode.ResumeSuspend || powerEvent == PowerEventCode.ResumeCritical || powerEvent == PowerEventCode.ResumeAutomatic)
      {
        logger.Info("S3 Standby completed");
        OnResume();
      }
      return true;
    }

    /// <summary>
    /// Any status other than LoggedIn counts as logged out.
    /// </summary>
    private async Task<bool> IsLoggedOutAsync()
    {
      LoginState status = await loginService.GetLoginStatus();
      if (status.Status != LoginStatus.LoggedIn)
      {
        logger.Info("User is logged out, reconnect cancelled.");
        return true;
      }
      return false;
    }

    /// <summary>
    /// A null argument is logged and ignored. Each forward has its own try, so a failing security
    /// check does not stop the idle-monitoring forward.
    /// </summary>
    public void OnSessionChanged(SessionChangedArguments _sessionChangedArguments)
    {
      if (_sessionChangedArguments == null)
      {
        logger.Warn("OnSessionChanged invoked with null arg");
        return;
      }
      logger.Info("OnSessionChange: " + _sessionChangedArguments.ReasonCode.ToString());
      try
      {
        sessionSecurityCheck?.aWq5rQgjQG(_sessionChangedArguments.ReasonCode);
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Error during security check on session change");
      }
      try
      {
        idleMonitoringService?.TMgMwpHoJLM(_sessionChangedArguments.ReasonCode);
      }
      catch (Exception ex2)
      {
        logger.Error(ex2, "Error forwarding session change event to idle monitoring service");
      }
    }

    /// <summary>
    /// Cancels the shared source and blocks until the VPN connection is terminated. Unlike
    /// StopService, it leaves routes, firewall state and loaded components untouched.
    /// </summary>
    public void OnShutdown(HostControl _hostControl)
    {
      logger.Info("Service is being shut down...");
      cancellationSource.Cancel();
      vpnConnectionManager.Terminate("Service is being shut down").GetAwaiter().GetResult();
    }

    /// <summary>
    /// Static, and it logs to the "eventlog" logger. A false result or an exception is only logged
    /// and never rethrown.
    /// </summary>
    public static void LogoutOnUninstall()
    {
      NLog.Logger eventLogger = LogManager.GetLogger("eventlog");
      try
      {
        if (!DeviceSessionContext.LogoutFromServiceDirectory())
        {
          eventLogger.Error("Failed to logout during uninstall.");
        }
      }
      catch (Exception ex)
      {
        eventLogger.Error(ex, "Failed to logout during uninstall: ");
      }
    }

    /// <summary>
    /// Modern standby uses the same suspend and resume paths as S3 sleep; both callbacks are
    /// attached in InitializeAsync.
    /// </summary>
    private void OnModernStandbyStarted()
    {
      logger.Info("ModernStandby started");
      OnSuspend();
    }

    private void OnModernStandbyFinished()
    {
      logger.Info("ModernStandby finished");
      OnResume();
    }

    /// <summary>
    /// The order of steps matters. clientAgent is started first because Netfilter initialization
    /// receives it. sdpV2, processProtection and dpcService each finish FssMOIUfsQQ before the next
    /// is resolved, and all IPC handlers are registered before ipcServer.Start. An exception
    /// anywhere leaves later fields null and reaches only Start's Fatal log.
    /// </summary>
    private async Task InitializeAsync()
    {
      ServiceCollection serviceCollection = new ServiceCollection();
      new QDHZWqsrc5PLO5ayH3L().ConfigureServices(serviceCollection);
      ServiceProvider serviceProvider = serviceCollection.BuildServiceProvider();
      clientAgent = ServiceProviderServiceExtensions.GetRequiredService<YarkonEventReporter>((IServiceProvider)serviceProvider);
      clientAgent.StartReporting();
      if (WinVersions.IsWin7OrHigher)
      {
        isNetfilterInitialized = NetfilterRuleManager.Initialize(clientAgent);
      }
      Autorun.InitSingleton(Utils.GetUiExePath(), null);
      apiClient = ServiceProviderServiceExtensions.GetService<QCF7NVMUK2eo5LyUN0jO>((IServiceProvider)serviceProvider);
      // The result is discarded; the call only makes the container construct the service, as do
      // the other discarded resolutions below.
      ServiceProviderServiceExtensions.GetService<mwh5qE4DFLbviXZAfWa>((IServiceProvider)serviceProvider);
      userConfigManager = ServiceProviderServiceExtensions.GetRequiredService<UserConfigManager>((IServiceProvider)serviceProvider);
      globalConfigManager = ServiceProviderServiceExtensions.GetRequiredService<GlobalConfigManager>((IServiceProvider)serviceProvider);
      swgConfigManager = ServiceProviderServiceExtensions.GetRequiredService<SwgConfigManager>((IServiceProvider)serviceProvider);
      swgManager = ServiceProviderServiceExtensions.GetRequiredService<zbVP0nUvKqWI1KwoXMB>((IServiceProvider)serviceProvider);
      ipcServer = ServiceProviderServiceExtensions.GetRequiredService<IIpcServer>((IServiceProvider)serviceProvider);
      ServiceProviderServiceExtensions.GetRequiredService<IDpcInformerSvc>((IServiceProvider)serviceProvider);
      ServiceProviderServiceExtensions.GetRequiredService<Xxt15mCdq1HdGCP7Kq9>((IServiceProvider)serviceProvider);
      sdpChannel = ServiceProviderServiceExtensions.GetRequiredService<SdpChannel>((IServiceProvider)serviceProvider);
      sdpV2 = ServiceProviderServiceExtensions.GetRequiredService<kWFfhIRkv7NG3Trlh5H>((IServiceProvider)serviceProvider);
      await sdpV2.FssMOIUfsQQ();
      processProtection = ServiceProviderServiceExtensions.GetRequiredService<TG0o15Pl7H1kvTb1RIk>((IServiceProvider)serviceProvider);
      await processProtection.FssMOIUfsQQ();
      dpcService = ServiceProviderServiceExtensions.GetRequiredService<GEp3XAMAMIxdj7W3MgBe>((IServiceProvider)serviceProvider);
      await dpcService.FssMOIUfsQQ();
      sessionSecurityCheck = ServiceProviderServiceExtensions.GetRequiredService<NuBb3Q5jUxbpOK5plKN>((IServiceProvider)serviceProvider);
      networkResetter = ServiceProviderServiceExtensions.GetRequiredService<paSE2fk9Yichkd09yIS>((IServiceProvider)serviceProvider);
      killSwitch = ServiceProviderServiceExtensions.GetRequiredService<KillSwitchManager>((IServiceProvider)serviceProvider);
      lanBlocker = ServiceProviderServiceExtensions.GetRequiredService<LanBlockerController>((IServiceProvider)serviceProvider);
      firewallRules = ServiceProviderServiceExtensions.GetRequiredService<MvFK1ZCYE7PvEbXrpZd>((IServiceProvider)serviceProvider);
      ServiceProviderServiceExtensions.GetRequiredService<vYbqkuM6uYYRk4Ws8IR8>((IServiceProvider)serviceProvider);
      ServiceProviderServiceExtensions.GetRequiredService<x81QseX8Ixyc7c4vyMd>((IServiceProvider)serviceProvider);
      ServiceProviderServiceExtensions.GetRequiredService<QCF7NVMUK2eo5LyUN0jO>((IServiceProvider)serviceProvider).kDQMUThMiP3(ServiceProviderServiceExtensions.GetRequiredService<mB3Ey5p1NHg7a9fgAHe>((IServiceProvider)serviceProvider));
      modernStandbyMonitor = ServiceProviderServiceExtensions.GetRequiredService<PowerNotifier>((IServiceProvider)serviceProvider);
      idleMonitoringService = ServiceProviderServiceExtensions.GetRequiredService<KG6BUdMdHqKg2yWBS4v>((IServiceProvider)serviceProvider);
      modernStandbyMonitor.nxlMlPkJEBG(OnModernStandbyStarted);
      modernStandbyMonitor.nnXMlhUGa0L(OnModernStandbyFinished);
      routeManager = ServiceProviderServiceExtensions.GetRequiredService<ldWd66At3blomT2qKR1>((IServiceProvider)serviceProvider);
      hostRoutes = ServiceProviderServiceExtensions.GetRequiredService<zhBqU3UR2t2KCJrOIDZ>((IServiceProvider)serviceProvider);
      DnsResolver dns = ServiceProviderServiceExtensions.GetRequiredService<DnsResolver>((IServiceProvider)serviceProvider);
      ServiceProviderServiceExtensions.GetRequiredService<ServiceConfigService>((IServiceProvider)serviceProvider).AddRuntimeSettingsChangedHandler(delegate (object s, RuntimeSettingsChangedArgs args)
      {
        dns.SetDnsServers(args.GetNetworkDomainNameResolvers().Select((ipStr) => (!(System.Net.IPAddress.TryParse(ipStr, out var result2))) ? (System.Net.IPAddress)null : result2).ToArray<System.Net.IPAddress>());
        killSwitch.myrUZXiuZr(ServiceSettings.Instance.IsNetworkKillSwitchEnabled.GetValueOrDefault());
        lanBlocker.E8efJUuAoi(ServiceSettings.Instance.IsLanBlockerEnabled.GetValueOrDefault());
        hostRoutes.j2yml3Av9a(args.C53mhJ4SCt());
      });
      backgroundMonitor = ServiceProviderServiceExtensions.GetRequiredService<eESeOLVnQjL0vn1sySn>((IServiceProvider)serviceProvider);

      ServiceProviderServiceExtensions.GetRequiredService<mO2Zd7RLgdZfwTNVYQ2>((IServiceProvider)serviceProvider);
      userLanguageStore = ServiceProviderServiceExtensions.GetRequiredService<OCbmXMXYI15WeKperRj>((IServiceProvider)serviceProvider);
      vpnConnectionManager = ServiceProviderServiceExtensions.GetRequiredService<Y2yED0w5DwUogcHLRDJ>((IServiceProvider)serviceProvider);
      loginService = ServiceProviderServiceExtensions.GetRequiredService<W3jXj0MU1B9YmTtIjK1C>((IServiceProvider)serviceProvider);
      userLanguageStore.sDwtkZNhkB(OnUserSettingsChanged);
      ServiceProviderServiceExtensions.GetRequiredService<iXHU9dCkAtpUa8WkAbO>((IServiceProvider)serviceProvider);
      agentUpdatesSvc = ServiceProviderServiceExtensions.GetRequiredService<IAgentUpdatesSvc>((IServiceProvider)serviceProvider);
      serviceContextEvents = ServiceProviderServiceExtensions.GetRequiredService<rNgvFGvw79LsvcCHQCN>((IServiceProvider)serviceProvider);
      clientMonitor = ServiceProviderServiceExtensions.GetRequiredService<QiKnUHM7lqt5vpsthkZa>((IServiceProvider)serviceProvider);
      // Created directly rather than from the container, and it is limited to files matching
      // "service_*.log".
      logsCleaner = new LogsCleaner("service_*.log");
      logsCleaner.Start();
      deviceStateMonitor = ServiceProviderServiceExtensions.GetRequiredService<O53CUdegkcaffBF2JQy>((IServiceProvider)serviceProvider);
      deviceStateMonitor.VX2el6QVDH();
      statusMonitor = ServiceProviderServiceExtensions.GetRequiredService<G7ZnXCMmym6X0BJ0FnhY>((IServiceProvider)serviceProvider);
      tenantInfoStore = ServiceProviderServiceExtensions.GetRequiredService<TenantInfoManager>((IServiceProvider)serviceProvider);
      tenantInfoStore.MoveAndEncryptTenantInfoFile();
      svcToUiHub = ServiceProviderServiceExtensions.GetRequiredService<ISvcToUiHubEx>((IServiceProvider)serviceProvider);
      // After this, a client switch runs HandleClientConnectionLoss with isTimeout false.
      clientMonitor.z44M7L6263J(OnClientSwitched);
      RegisterIpcHandler<ISvcToUiHub>(serviceProvider);
      RegisterIpcHandler<ILoginSvc>(serviceProvider);
      RegisterIpcHandler<IVpnSvc>(serviceProvider);
      RegisterIpcHandler<IPublicIpSvc>(serviceProvider);
      RegisterIpcHandler<IWifiScannerSvc>(serviceProvider);
      RegisterIpcHandler<IConfigSvc>(serviceProvider);
      RegisterIpcHandler<ILogsCollectionSvc>(serviceProvider);
      // Assigned only here, after the handlers are registered; StopService uses it for the
      // ServiceStopRequested broadcast.
      serverCallInvoker = ServiceProviderServiceExtensions.GetRequiredService<IServerCallInvoker>((IServiceProvider)serviceProvider);
      ipcServer.Start();

      // Agent updater block starts
      if (VersionHelper.ShouldAgentUpdateOnBoot(Utils.GetCurrentAppVersion) && await agentUpdatesSvc.GetFailedUpdatesCount() == 0)
      {
        agentUpdatesSvc.ExecuteUpdater().GetAwaiter().GetResult();
      }
      // Agent updater block ends

      if (!ServiceHelper.AllowServiceRightsForEveryone(DorlaTorProcess.ProductName + ".service", ServiceAPIHelper.ServiceAccessRights.Start))
      {
        logger.Info("Failed to adjust start rights for service");
      }

      // The helper service is started last; a failure or exception is logged and leaves the rest
      // of the service running.
      try
      {
        bool startResult = ServiceHelper.StartServiceByName(DorlaTorProcess.HelperServiceName);
        logger.Info($"Helper service start result: {startResult}. HelperServiceName: {DorlaTorProcess.HelperServiceName}");
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Failed to start helper service.");
      }
    }
  }
}
