/*
 * Bridges the service and its UI process: the UI calls the hub's public methods, and messages go
 * back through the callback host's client. The constructor subscribes NotifyUser to the
 * notification bus and starts a background loop that polls the signed-in Windows user once a
 * second. When that user changes, OnSessionActivated stops or kills UI processes owned by other
 * users, cancels login if any were found, and starts the UI for the new user. OnUiExit cancels the
 * shared token, which ends the loop.
 */
#pragma warning disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;
using Zenrora.CrossSolution;
using ChannelServices;

namespace UiBridge;

public class ServiceUiHub : ISvcToUiHub, ISvcToUiHubEx
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly UiShutdownHandler _uiShutdownHandler;
    private readonly NotificationBus _notificationBus;
    private readonly IProcessExtensions _processExtensions;
    private readonly LoginController _loginController;
    private ISvcToUiCallbacks? client;
    private readonly CallbackProvider _callbackProvider;
    /// <summary>
    /// Holds the SID of the last Windows user seen; it stays null until the first user is seen and
    /// only the polling loop writes it.
    /// </summary>
    private string _lastSessionSid;
    private readonly SecurityCenterRequest _securityCenterRequest;
    private readonly IChannelSession _channelSession;

    private ISvcToUiCallbacks? Client
        => ServiceHost?.Client;

    private CallbackReference<ISvcToUiCallbacks>? ServiceHost { get; }

    private readonly CancellationTokenSource
        _cts = new CancellationTokenSource();

    public ServiceUiHub(UiShutdownHandler uiShutdownHandler, CallbackProvider callbackProvider,
        CallbackReference<ISvcToUiCallbacks>? serviceHost,
        NotificationBus notificationBus,
        SecurityCenterRequest securityCenterRequest,
        IChannelSession channelSession,
        IProcessExtensions processExtensions,
        LoginController loginController)
    {
        _uiShutdownHandler = uiShutdownHandler;
        _callbackProvider = callbackProvider;
        ServiceHost = serviceHost;
        _notificationBus = notificationBus;

        _notificationBus.OnNotificationToUser(new NotificationBus.NotificationHandler(NotifyUser));

        _securityCenterRequest = securityCenterRequest;
        _channelSession = channelSession;
        _processExtensions = processExtensions;
        _loginController = loginController;
            
        // Runs the polling loop on the thread pool without awaiting it; the loop ends only when
        // OnUiExit cancels _cts.
        Task.Run(() => TrackingSessionSid(_cts.Token));
    }

    public ISvcToUiCallbacks? GetUiCallbacks()
        => client;

    /// <summary>
    /// Sends the notification to both the host client and the GetUiCallbacks callback, skipping
    /// whichever is null.
    /// </summary>
    private void NotifyUser(UserNotification notification)
    {
        Client?.OnNotificationToUser(notification);
        GetUiCallbacks()?.OnNotificationToUser(notification);
    }

    [Obsolete("Can be removed. Left as is for now to ensure that the business logic does not change.")]
    public Task SetCallback()
    {
        // If an app config is already loaded, it is pushed to the callback client before the
        // provider starts; otherwise only Start runs.
        if (WebApi.AppConfig is not null)
        {
            _callbackProvider.Client!.OnAppConfigReceived(WebApi.AppConfig);
        }

        _callbackProvider.Start();
        return Task.CompletedTask;
    }

    public Task OnUiExit()
    {
        _uiShutdownHandler.TryFlushDns();
        ServiceShutdown.ShutdownSignalHelper.SignalShutdown(false);

        _cts.Cancel();

        return Task.CompletedTask;
    }

    public Task BreakPipe()
    {
        this.Client!.BreakPipe();
        return Task.CompletedTask;
    }

    public async Task UpdateEnvironment(string environment)
    {
        // Cached tokens are dropped after the environment switch and before the channel reopens. A
        // failed open is only logged, so the returned task still completes normally.
        DorlaTor.Core.ConfigurationManager.UpdateEnvironment(environment);
        _securityCenterRequest.FlushTokenCache();
        try
        {
            await _channelSession.OpenAsync();
        }
        catch (Exception e)
        {
            LogManager.GetCurrentClassLogger().Error(e, "sdpv2 connection failed");
        }
    }

    private async Task TrackingSessionSid(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The delay comes first, so the first check happens one second after start;
                // cancellation throws here and leaves through the outer catch.
                await Task.Delay(TimeSpan.FromSeconds(1), token);
                try
                {
                    var sid = ProcessExtensions.GetCurrentWinUserSid();
                    // Null and NullSid are skipped without touching _lastSessionSid, so user A,
                    // then no user, then A again starts nothing, while A then B calls
                    // OnSessionActivated for B.
                    if (sid == null || sid == Win32ProcessExtensions.NullSid) continue;
                    // The first user seen is only recorded, and no UI is restarted for that user.
                    if (_lastSessionSid == null)
                    {
                        Log.Info($"First windows user signed in: {sid.Value}");
                        _lastSessionSid = sid.Value;
                        continue;
                    }

                    if (sid.Value == _lastSessionSid) continue;
                    Log.Info($"Another windows user signed in: {sid.Value}, previous user {_lastSessionSid}");
                    _lastSessionSid = sid.Value;
                    OnSessionActivated(sid);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to get current sid");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void OnSessionActivated(SecurityIdentifier sid)
    {
        // Set when the graceful pass finds other users' UI processes, even if they then exit on
        // their own; it decides whether login is cancelled.
        var isProcessKilled = false;
        try
        {
            // ToArray fixes the list so Any and the waits see the same processes; the waits of up
            // to 5 seconds each run one after another.
            var otherSessionProcesses = GetUiProcessesForDifferentSessions(sid).ToArray();
            if (otherSessionProcesses.Any())
            {
                isProcessKilled = true;
                Log.Info("UI processes for different sids are running, trying graceful stop...");
                Client!.OnUiExitRequested();
                otherSessionProcesses.ForEach(process => process.WaitForExit(5000));
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "UI processes for different sids graceful stop failure");
        }

        // If the graceful pass fails, the error is logged and this kill pass still runs.
        try
        {
            // This query is left lazy: Any starts one enumeration and KillRunningProcesses starts
            // another, so the process list is queried and logged again.
            var otherSessionProcesses2 = GetUiProcessesForDifferentSessions(sid);
            if (otherSessionProcesses2.Any())
            {
                Log.Info("UI processes for different sids are still running, trying to kill...");
                KillRunningProcesses(otherSessionProcesses2);
            }

        }
        catch (Exception ex)
        {
            Log.Error(ex, "UI processes for different sids kill failure");
        }

        if (isProcessKilled)
        {
            Log.Info("Cancelling login");
            _loginController.CancelLogin();
        }

        // The UI is started for the new user in every case, even when stopping the old processes
        // failed.
        Log.Info($"Starting UI for {sid.Value} user...");
        if (!_processExtensions.StartProcessAsCurrentUser(Utils.GetUiExePath(),
                AppStartReasonCmdArg.Compose(AppStartReasons.OnSessionChanged),
                DorlaTorProcess.ExeDir, true))
        {
            Log.Error($"UI start failed for the user {sid.Value}.");
        }

        Log.Info("OnSessionActivated completed");
    }

    /// <summary>
    /// A lazy iterator that matches processes by the UI executable's name without extension and
    /// yields those whose owner SID differs from the given one.
    /// </summary>
    private IEnumerable<IProcess> GetUiProcessesForDifferentSessions(SecurityIdentifier sid)
    {
        var uiProcessName = Path.GetFileNameWithoutExtension(DorlaTorProcess.UiExePath);
        using var uiProcesses = _processExtensions.GetProcessesByName(uiProcessName).GetEnumerator();
        while (uiProcesses.MoveNext())
        {
            // if process owner is different then we try to kill UI process of a previous user
            var process = uiProcesses.Current;
            if (process.OwnerSid() != sid)
            {
                Log.Info($"UI Process {process.Id} found for user {process.OwnerSid().Value}");
                yield return process;
            }
        }
    }

    private void KillRunningProcesses(IEnumerable<IProcess> processes)
    {
        // An exception from Kill ends this loop and reaches the catch in OnSessionActivated, so
        // later processes are left running.
        foreach (var process in processes)
        {
            Log.Info($"Killing {process.Id}...");
            process.Kill();
            process.WaitForExit(5000);
        }
    }
}
