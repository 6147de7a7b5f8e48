/*
 * Keeps a UI process running for whichever Windows user is signed in, from inside a service. The
 * session monitor's logon callback sets a pending flag and releases a semaphore. A background loop
 * wakes on that signal, or after one second, reads the current user SID and passes it to
 * HandleWindowsUserSignIn. For the same or first user with a pending logon, the UI is started if
 * it isn't already running. A different user triggers OnSessionActivated, which refreshes
 * configuration identity, saves the bundle, stops other users' UI processes and starts the UI for
 * the new user. OnUiExit cancels the loop and unhooks the session handler.
 */
using Microsoft.Win32;
using SdpBundles;
using SwgAgent;
using App.Ipc;
using EnvironmentUpdates;
using Zenrora.CrossSolution;
using UserSessions;
using UiCallbacks;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using DeviceState;
using DorlaTor.Core.EventReporter;
using DorlaTor.Agent.Analytics;
using UserNameResolution;
using Sessions.Monitoring;
using ServiceHost;
using Zenrora.SelfProtection;
using System.Security.Principal;
using static DorlaTor.Core.Extensions.Win32ProcessExtensions;
using NLog;
using CancellationToken = System.Threading.CancellationToken;

namespace UiSessions
{
    /// <summary>
    /// Serves the hub calls made by the UI and drives UI start and stop from the service side when
    /// sessions change.
    /// </summary>
    public class UiSessionManager : ISvcToUiHub, ISvcToUiHubEx
    {
        private readonly ISdpBundleControl sdpBundleControl;
        private readonly SwgManager swgManager;

        private IHolder<ISvcToUiCallbacks> CallbacksHolder
        {
            get
            {
                return callbacksHolder;
            }
        }

        /// <summary>
        /// The null-conditional access yields null when no holder is set, so callers that
        /// dereference it directly depend on a holder being present.
        /// </summary>
        private ISvcToUiCallbacks Callbacks
        {
            get
            {
                return CallbacksHolder?.GetValue();
            }
        }

        private IProcessExtensions processExtensions;
        private IUserSessionManager userSessionManager;
        private UiCallbackProxy uiCallbackProxy;
        private readonly IHolder<ISvcToUiCallbacks> callbacksHolder;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private YarkonEventReporter eventReporter;
        private readonly IEnvironmentUpdater environmentUpdater;
        private readonly DorlaTor.Core.Configuration.ConfigurationManager configurationManager;
        private readonly IDeviceContextState deviceContextState;
        private string currentUserSid; //sid of the windows user last seen signed in
        /// <summary>
        /// Cancelled only in OnUiExit, which makes WaitAsync in Run throw and ends the loop.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly ISessionMonitor sessionMonitor;
        private readonly IUserNameResolver userNameResolver;
        /// <summary>
        /// Starts at count zero, so Run waits until a logon releases it or the one-second timeout
        /// elapses; each Release adds one extra immediate wake-up.
        /// </summary>
        private readonly SemaphoreSlim sessionLogonSignal = new SemaphoreSlim(0);
        /// <summary>
        /// A 0/1 flag set by SessionChangeCallback and consumed by HandleWindowsUserSignIn; it
        /// tells a real logon apart from the periodic once-a-second polls.
        /// </summary>
        private int sessionLogonPending;

        public UiSessionManager(ISdpBundleControl sdpBundleControl,
            UiCallbackProxy uiCallbackProxy,
            IHolder<ISvcToUiCallbacks> callbacksHolder,
            SwgManager swgManager,
            YarkonEventReporter eventReporter,
            IEnvironmentUpdater environmentUpdater,
            IProcessExtensions processExtensions,
            IUserSessionManager userSessionManager,
            DorlaTor.Core.Configuration.ConfigurationManager configurationManager,
            IDeviceContextState deviceContextState,
            ISessionMonitor sessionMonitor,
            IUserNameResolver userNameResolver)
        {
            this.sdpBundleControl = sdpBundleControl;
            this.uiCallbackProxy = uiCallbackProxy;
            this.callbacksHolder = callbacksHolder;
            this.swgManager = swgManager;
            // Security notifications reach the UI only while callbacks are available; if there are
            // none, the notification is dropped.
            this.swgManager.SecurityNotification += (UserNotification notification) =>
            {
                if (Callbacks != null)
                {
                    Callbacks.OnNotificationToUser(notification);
                }
            };
            this.eventReporter = eventReporter;
            this.environmentUpdater = environmentUpdater;
            this.processExtensions = processExtensions;
            this.userSessionManager = userSessionManager;
            this.configurationManager = configurationManager;
            this.deviceContextState = deviceContextState;
            this.sessionMonitor = sessionMonitor;
            this.userNameResolver = userNameResolver;
            // The handler is registered before the monitoring check so that no logon is missed.
            // The direct call sets the pending flag and releases the semaphore, so the first Run
            // iteration treats the present user as a fresh logon.
            this.sessionMonitor.AddSessionChangeHandler(SessionChangeCallback);
            if (this.sessionMonitor.GetIsMonitoring())
            {
                SessionChangeCallback(SessionChangeReason.SessionLogon); // a session is already logged on
            }

            // Fire-and-forget: the task is not awaited, and per-iteration errors are logged inside
            // Run.
            Task.Run(() => Run(cancellationTokenSource.Token));
        }

        /// <summary>
        /// Pushes the app config to the UI only if WebApi already has one, then raises the changed
        /// notification.
        /// </summary>
        public Task SetCallback()
        {
            if (WebApi.AppConfig != null)
            {
                uiCallbackProxy.GetValue().OnAppConfigReceived((SdpAppConfig)WebApi.AppConfig);
            }

            uiCallbackProxy.RaiseChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs in this order: signal service stop, prepare the bundle, stop the Run loop, detach
        /// the session handler. After this call, logons are no longer handled.
        /// </summary>
        public Task OnUiExit()
        {
            ServiceStopCoordinator.SignalServiceStop(false);

            sdpBundleControl.PrepareBundle();

            cancellationTokenSource.Cancel();

            sessionMonitor.RemoveSessionChangeHandler(SessionChangeCallback);

            return Task.CompletedTask;
        }

        public Task BreakPipe()
        {
            Callbacks.BreakPipe();
            return Task.CompletedTask;
        }

        public Task UpdateEnvironment(string environment)
        {
            return environmentUpdater.UpdateEnvironment(environment);
        }


        /// <summary>
        /// The WaitAsync result is ignored, so the SID is checked every second whether or not a
        /// logon was signalled. Only cancellation leaves the loop; lookup failures are logged and
        /// polling continues.
        /// </summary>
        private async Task Run(CancellationToken token)
        {
            try
            {
                for (; ; )
                {
                    await sessionLogonSignal.WaitAsync(1000, token);
                    try
                    {
                        var sid = DorlaTor.Core.Extensions.ProcessExtensions.GetCurrentWinUserSid();
                        HandleWindowsUserSignIn(sid);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Failed to get current sid");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Only logon events matter. The flag is set before Release, so Run sees it when it wakes.
        /// </summary>
        private void SessionChangeCallback(SessionChangeReason reason)
        {
            if (!(reason == SessionChangeReason.SessionLogon))
            {
                return;
            }
            Interlocked.Exchange(ref sessionLogonPending, 1);
            sessionLogonSignal.Release();
        }

        /// <summary>
        /// Example: the service starts while user A is signed in, so the flag is 1; A is recorded
        /// and the UI is started. Later polls return A with the flag at 0, so nothing happens. When
        /// B signs in, the SID differs and OnSessionActivated runs. A null SID or NullSid returns
        /// before the flag is consumed, so a pending logon survives until a real SID is read.
        /// </summary>
        public void HandleWindowsUserSignIn(SecurityIdentifier sid)
        {
            if (sid == null || sid == NullSid)
            {
                return;
            }

            // Consumed atomically, so a logon is acted on once, even if polls and signals
            // interleave.
            bool logonPending = Interlocked.Exchange(ref sessionLogonPending, 0) == 1;

            if (currentUserSid == null)
            //first user login
            {
                logger.Info("First windows user signed in: " + sid.Value);
                currentUserSid = sid.Value;
                // Without a pending logon, the first user is only recorded and no UI is started.
                if (logonPending)
                {
                    StartUiAtSignIn(sid);
                }
                return;
            }
            else
            {
                if (sid.Value != currentUserSid)
                //new user
                {
                    logger.Info($"Another windows user signed in: {sid.Value}, previous user {currentUserSid}");
                    currentUserSid = sid.Value;
                    // The pending flag has already been cleared; OnSessionActivated starts the UI
                    // itself, so the flag isn't needed here.
                    OnSessionActivated(sid);
                    return;
                }
                else
                if (logonPending)
                {
                    StartUiAtSignIn(sid);
                }
            }
        }

        /// <summary>
        /// Won't start a second UI for the same SID, and gives up quietly when no user name
        /// resolves, because that name becomes the command-line argument. Both failure paths only
        /// log a warning; there is no retry.
        /// </summary>
        private void StartUiAtSignIn(SecurityIdentifier sid)
        {
            try
            {
                if (IsUiRunningForSid(sid))
                {
                    logger.Info($"UI already running for {sid.Value}; not starting it at sign-in");
                    return;
                }

                string logonArgs;
                if (!userNameResolver.TryGetUserName(sid, out logonArgs))
                {
                    return;
                }

                logger.Info($"Starting UI at Windows sign-in for {sid.Value}");
                if (!processExtensions.StartProcessAsCurrentUser(Utils.GetUiExePath(), logonArgs, DorlaTorProcess.ExeDir, interactive: true))
                {
                    logger.Warn($"UI start at sign-in failed for {sid.Value}; Windows startup will start it");
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, $"UI start at sign-in failed for {sid.Value}; Windows startup will start it");
            }
        }

        /// <summary>
        /// Matches processes by the UI executable's name without extension and by owner SID. Using
        /// |= keeps the loop going so every returned process gets disposed.
        /// </summary>
        private bool IsUiRunningForSid(SecurityIdentifier sid)
        {
            var uiProcessName = Path.GetFileNameWithoutExtension(DorlaTorProcess.UiExePath);
            bool isRunning = false;
            foreach (var process in processExtensions.GetProcessesByName(uiProcessName))
            {
                using (process)
                {
                    isRunning |= (process.OwnerSid() == sid);
                }
            }
            return isRunning;
        }

        public void OnSessionActivated(SecurityIdentifier sid)
        {
            // Read before Refresh so the previous user's tenant and user IDs can be reapplied
            // after the configuration is reloaded for the new SID.
            var tenantId = configurationManager.Identity.getTenantId();
            var userId = configurationManager.Identity.getUserId();

            logger.Info("Refreshing config manager to user " + sid.Value);
            configurationManager.Refresh(deviceContextState.InstallationId, sid.Value);
            logger.Info("phase[1/3 of identity] - switch - setting environment: " + DorlaTor.Core.ConfigurationManager.CurrentEnvironment);
            configurationManager.Identity.setEnvironment(DorlaTor.Core.ConfigurationManager.CurrentEnvironment);

            // With switch-user enabled, no identity is copied and only the environment is set.
            if (userSessionManager.IsSwitchUserEnabled)
            {
                logger.Info("Switch-user enabled - skipping identity carry-over; incoming user's login will set it");
            }
            else
            {
                if (!string.IsNullOrEmpty(tenantId))
                {
                    logger.Info("phase[2/3 of identity] - switch - setting tenant id: " + tenantId);
                    configurationManager.Identity.setTenantId(tenantId);
                }

                if (!string.IsNullOrEmpty(userId))
                {
                    logger.Info("phase[3/3 of identity] - switch - setting user id: " + userId);
                    configurationManager.Identity.setUserId(userId);
                }
            }

            sdpBundleControl.SaveBundle();

            bool uiWasRunning = false;
            try
            {
                // Materialized so that the wait covers the same processes that were asked to exit.
                // Each wait is up to 5 s, in sequence. Any exception here, including from
                // Callbacks, is logged and the kill step still runs.
                var uiProcesses = GetUiProcessesOfOtherUsers(sid).ToArray();
                if (uiProcesses.Any())
                {
                    uiWasRunning = true;
                    logger.Trace("UI processes for different sids are running, trying graceful stop...");
                    Callbacks.OnUiExitRequested();
                    Array.ForEach(uiProcesses, process => process.WaitForExit(5000));
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "UI processes for different sids graceful stop failure");
            }
            try
            {
                // A fresh query: only processes that survived the graceful stop are killed. Any()
                // and KillProcesses each run the lazy iterator, so the process list is fetched
                // twice.
                var uiProcesses = GetUiProcessesOfOtherUsers(sid);
                if (uiProcesses.Any())
                {
                    logger.Trace("UI processes for different sids are still running, trying to kill...");
                    KillProcesses(uiProcesses);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "UI processes for different sids kill failure");
            }

            //reporting user switch event
            if (uiWasRunning)
            {
                logger.Trace("Cancelling login");
                userSessionManager.CancelLogin();

                eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("Switch User",
                    "login|switch_user"));
            }

            logger.Info("Starting UI for " + sid.Value + " user...");
            // Always starts the UI with the UserSwitched reason; a failure is logged as an error
            // and not retried.
            if (!processExtensions.StartProcessAsCurrentUser(Utils.GetUiExePath(), AppStartReasonCmdArg.Compose(AppStartReasons.UserSwitched), DorlaTorProcess.ExeDir, interactive: true))
            {
                logger.Error("UI start failed for the user " + sid.Value + ".");
            }
            logger.Trace("OnSessionActivated completed");
            return;
        }

        /// <summary>
        /// Lazy iterator: the processes are queried each time it is enumerated, and only those
        /// owned by another SID are yielded.
        /// </summary>
        IEnumerable<IProcess> GetUiProcessesOfOtherUsers(SecurityIdentifier sid)
        {
            var uiProcesses = processExtensions.GetProcessesByName(name: Path.GetFileNameWithoutExtension(DorlaTorProcess.UiExePath));
            foreach (var uiProcess in uiProcesses)
            {
                if (uiProcess.OwnerSid() != sid)
                {
                    logger.Trace($"UI Process {uiProcess.Id} found for user {uiProcess.OwnerSid().Value}");
                    yield return uiProcess;
                }
            }
        }

        //kill processes for different sids that was left running by previous windows user
        void KillProcesses(IEnumerable<IProcess> uiProcesses)
        {
            // Kills and waits up to 5 s per process, one at a time. An exception from Kill ends
            // the loop and is caught by OnSessionActivated.
            foreach (var uiProcess in uiProcesses)
            {
                logger.Trace($"Killing {uiProcess.Id}...");
                uiProcess.Kill();
                uiProcess.WaitForExit(5000);
            }
        }
    }
}
