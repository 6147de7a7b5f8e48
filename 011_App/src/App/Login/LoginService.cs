/*
 * LoginService keeps the service's sign-in state, its sign-in cancellation and the switch-user
 * flag, and reacts to power, UI-callback, profile and global-config events. The constructor stores
 * its collaborators, builds a LoggedOut LoginState from the saved profile, then registers its
 * handlers. Status changes go through SetLoginStatus, which tells the optional connection
 * evaluator that readiness is indeterminate while signing in or out; ResetLoginState later marks
 * it not ready. CancelLogin cancels the shared token source under cancellationLock, then takes
 * loginLock to bring the state to a settled end. Saving a profile recomputes the idle sign-out
 * settings, with troubleshooting values taking precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json.Linq;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;
using DorlaTor.Core.WebApiInterface;
using App.Ipc;
using App.Sso.Contracts;
using ChannelManagement;
using DeviceState;
using FileStore;
using IdleEvents;
using IdleTiming;
using KillSwitch;
using LanIsolation;
using TrustedNetworks;
using PreLoginStorage;
using ProfileSync;
using DorlaTor.Agent.Analytics;
using SdpBundles;
using SdpSessionManagement;
using SessionEvents;
using Sessions.Notifications;
using SessionTracking;
using SnapshotReporting;
using SwgAgent;
using SwgStartup;
using DorlaTor.Core.Sdp.Services;
using TenantInfoManagement;
using UserSessions;
using VpnService;
using WifiIpcService;
using WindowsServiceHost;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;

namespace App.Login
{
    public partial class LoginService : SdpChannelServiceBase, ILoginSvc, IUserSessionManager
    {
        /// <summary>
        /// Static, so static helpers such as ExtractJwtIssuer can log through it.
        /// </summary>
        public static readonly Logger Log2 = LogManager.GetCurrentClassLogger();
        private readonly YarkonEventReporter eventReporter;
        private readonly IEnumerable<ISessionListener> items;
        /// <summary>
        /// Guards the login state: CancelLogin checks the status and may log out while holding it,
        /// and the teardown comment below notes that every sign-in takes it too.
        /// </summary>
        private readonly LoggingSemaphoreLock loginLock;
        private readonly SwgManager sessionManager;
        private readonly KillSwitchManager accountProvider;
        private readonly LanBlockerController clientResolver;
        private readonly UserConfigManager userConfigManager;
        private readonly GlobalConfigManager globalConfig;
        private readonly SwgStartupService tokenProvider;
        private readonly ConfigurationManager configurationManager;
        private readonly TrustedNetworkMonitor sessionStore;
        private readonly ILoginSvcCallback loginCallback;
        private readonly IEventReportingSvc eventReportingSvc;
        private readonly WifiSvcHandler idleEventSource;
        private readonly IVpnServiceHost callbackHost;
        private readonly IHolder<ISvcToUiCallbacks> uiCallbacks;
        /// <summary>
        /// Backing delegate for LoginStatusChanged, replaced only through the compare-and-swap
        /// loops in the event accessors.
        /// </summary>
        private Action<LoginState> loginStateListener;
        /// <summary>
        /// One mutable instance for the whole service; its Status is changed through SetLoginStatus
        /// so that the evaluator hears about transitions.
        /// </summary>
        private LoginState loginState;
        private ISessionTracker profileWatcher;
        private readonly TenantInfoManager pollingScheduler;
        /// <summary>
        /// Token source of the current sign-in. It is read and replaced only under cancellationLock
        /// and may be null after ReleaseLoginCancellationSource.
        /// </summary>
        private CancellationTokenSource cancellation;
        private object cancellationLock;
        private bool isAutoLoginAllowed;
        private readonly ISdpBundleControl sessionRegistry;
        private readonly IWindowsServiceHost idleMonitor;
        private readonly IdleTimeProvider idleTimeProvider;
        private readonly InMemoryPreLoginStateStore uiNotifier;
        private readonly IFileStore keyStore;
        private readonly ISessionNotifier policyProvider;
        private IDpcEventReporter activeUserInfo;
        private readonly ConfigSnapshotReporter tokenStore;
        private readonly IConnectionDecisionEvaluator connectionEvaluator;
        private readonly IConnectionInfoProvider ssoProvider;
        private readonly IAuth0TokenExchangeClient tokenExchangeClient;
        private DateTime lastStateChangeTime;
        private volatile bool isShuttingDown;
        private bool isSwitchUserEnabled;
        /// <summary>
        /// Raw global-config value. Null means no policy, which RecomputeSwitchUserEnabled treats
        /// as disabled; it is read and written under policyLock.
        /// </summary>
        private bool? switchUserPolicy;
        private readonly object policyLock;
        // The soft teardown's own guards: its semaphore (waited on for at most the timeout, then
        // the teardown goes on without it), the flag of a teardown in progress, and the sign-in
        // epoch it checks. The teardown runs under loginLock, which every sign-in takes, so no
        // sign-in moves the epoch here.
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        private static readonly TimeSpan TeardownSemaphoreTimeout = TimeSpan.FromSeconds(30);
        private int logoutActive;
        private int loginEpoch;
        private static int s_capturedEpoch;

        private IVpnServiceHost GetCallbackHost()
        {
            return callbackHost;
        }

        private IHolder<ISvcToUiCallbacks> GetUiCallbacks()
        {
            return uiCallbacks;
        }

        private ISvcToUiCallbacks GetUiCallbackClient()
        {
            // The null-conditional call gives null when there is no holder, so callers use ?.
            // again before invoking UI callbacks.
            return GetUiCallbacks()?.GetValue();
        }

        /// <summary>
        /// The accessors update the delegate without a lock. If another thread subscribes between
        /// the read and CompareExchange, CompareExchange returns that newer delegate, which differs
        /// from previous, so the loop combines onto it again and no subscription is lost.
        /// </summary>
        public event Action<LoginState> LoginStatusChanged
        {
            add
            {
                Action<LoginState> current = loginStateListener;
                Action<LoginState> previous;
                do
                {
                    previous = current;
                    var combined = (Action<LoginState>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref loginStateListener, combined, previous);
                } while (current != previous);
            }
            remove
            {
                Action<LoginState> current = loginStateListener;
                Action<LoginState> previous;
                do
                {
                    previous = current;
                    var reduced = (Action<LoginState>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref loginStateListener, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Plain field with no lock; it starts as true in the constructor.
        /// </summary>
        public bool GetAutoLoginAllowed() { return isAutoLoginAllowed; }
        public void SetAutoLoginAllowed(bool a) { isAutoLoginAllowed = a; }

        public ISdpBundleControl GetSessionRegistry() { return sessionRegistry; }

        /// <summary>
        /// Login type lives on the shared loginState, so it changes together with the state that
        /// listeners receive.
        /// </summary>
        public LoginType GetLoginType() { return loginState.LoginType; }
        public void SetLoginType(LoginType a) { loginState.LoginType = a; }

        /// <summary>
        /// Setter is private; only RecomputeSwitchUserEnabled changes it, under policyLock.
        /// </summary>
        public bool IsSwitchUserEnabled { get => isSwitchUserEnabled; private set => isSwitchUserEnabled = value; }

        public LoginService(SdpChannel channel,
            IChannelManager channelManager,
            IDeviceContextState deviceContextState,
            ISdpBundleControl sdpBundleControl,
            SwgManager swgManager,
            IVpnServiceHost vpnServiceHost,
            KillSwitchManager killSwitchManager,
            LanBlockerController lanBlockerController,
            IHolder<ISvcToUiCallbacks> svcToUiCallbacks,
            UserProfileManager userProfileManager,
            IEnumerable<ISessionListener> sessionListeners,
            TrustedNetworkMonitor trustedNetworkMonitor,
            ILoginSvcCallback loginSvcCallback,
            UserConfigManager userConfigManager,
            GlobalConfigManager globalConfigManager,
            SwgStartupService swgStartupService,
            IEventReportingSvc eventReporting,
            WifiSvcHandler wifiSvcHandler,
            ISessionTracker sessionTracker,
            TenantInfoManager tenantInfoManager,
            IWindowsServiceHost windowsServiceHost,
            IdleTimeProvider idleTimeProvider,
            YarkonEventReporter yarkonEventReporter,
            InMemoryPreLoginStateStore preLoginStateStore,
            ConfigurationManager configurationManager,
            IFileStore fileStore,
            ISessionNotifier sessionNotifier,
            ConfigSnapshotReporter configSnapshotReporter,
            IConnectionInfoProvider connectionInfoProvider,
            IAuth0TokenExchangeClient auth0TokenExchangeClient,
            IConnectionDecisionEvaluator connectionDecisionEvaluator = null) :
                base(channel, channelManager, deviceContextState, userProfileManager)
        {
            loginLock = new LoggingSemaphoreLock { LogOnlyContention = false };
            // A source exists from the start, so CancelLogin before any sign-in cancels this one
            // instead of finding null.
            cancellation = new CancellationTokenSource();
            cancellationLock = new object();
            isAutoLoginAllowed = true;
            lastStateChangeTime = DateTime.MinValue;
            policyLock = new object();
            sessionRegistry = sdpBundleControl;
            sessionManager = swgManager;
            accountProvider = killSwitchManager;
            clientResolver = lanBlockerController;
            callbackHost = vpnServiceHost;
            uiCallbacks = svcToUiCallbacks;
            // Copied once into a list, so later enumerations reuse the same listener instances
            // instead of re-running a lazy sequence.
            items = sessionListeners.ToList();
            sessionStore = trustedNetworkMonitor;
            loginCallback = loginSvcCallback;
            globalConfig = globalConfigManager;
            this.userConfigManager = userConfigManager;
            tokenProvider = swgStartupService;
            eventReportingSvc = eventReporting;
            idleEventSource = wifiSvcHandler;
            pollingScheduler = tenantInfoManager;
            idleMonitor = windowsServiceHost;
            this.idleTimeProvider = idleTimeProvider;
            eventReporter = yarkonEventReporter;
            uiNotifier = preLoginStateStore;
            this.configurationManager = configurationManager;
            keyStore = fileStore;
            policyProvider = sessionNotifier;
            tokenStore = configSnapshotReporter;
            ssoProvider = connectionInfoProvider;
            tokenExchangeClient = auth0TokenExchangeClient;
            connectionEvaluator = connectionDecisionEvaluator;
            // Tenant and user name come from the saved profile and are null when there is none;
            // Status still starts LoggedOut, whatever profile was saved.
            loginState = new LoginState
            {
                TenantId = SessionStore.GetCurrentUserProfile()?.TenantId,
                UserName = SessionStore.GetCurrentUserProfile()?.UserName,
                Status = LoginStatus.LoggedOut,
                ProgressMessage = string.Empty,
                Sid = string.Empty,
                LoginType = LoginType.Unknown
            };
            profileWatcher = sessionTracker;
            // Handlers are registered last, after every field is assigned, so a callback that
            // fires at once sees a fully built service.
            idleMonitor.AddPowerListener(OnIdleStateChanged);
            GetUiCallbacks().AddChangedHandler(OnSessionSignedOut);
            SessionStore.AddProfileSavedHandler(OnProfileChanged);
            globalConfig.SubscribeToProperty(cfg => cfg.SwitchUserDetectionEnabled, OnSwitchUserPolicyChanged);
        }

        private LoginStatus GetLoginStatus2()
        {
            return loginState.Status;
        }

        /// <summary>
        /// Returns early when the status is unchanged, so repeated sets don't re-notify the
        /// evaluator. Only LoggingIn and LoggingOut push Indeterminate; LoggedIn and LoggedOut
        /// leave the evaluator alone here, and ResetLoginState sends NotReady itself.
        /// </summary>
        private void SetLoginStatus(LoginStatus value)
        {
            if (loginState.Status == value) return;
            loginState.Status = value;

            // Login/Logout transitions change the connectivity with-login state; the
            // decision evaluator subscribes to this provider as a periodic predicate.
            if (value == LoginStatus.LoggingIn || value == LoginStatus.LoggingOut)
                connectionEvaluator?.UpdateProviderState("login", ProviderReadiness.Indeterminate);
        }

        public void SetActiveUserInfo(IDpcEventReporter a) { activeUserInfo = a; }

        /// <summary>
        /// Stores the value under policyLock, then derives the public flag in a separate locked
        /// step.
        /// </summary>
        private void OnSwitchUserPolicyChanged(bool? policy)
        {
            Log2.Info("Switch user global-config policy changed. New value: {Policy}", policy);
            lock (policyLock) { switchUserPolicy = policy; }
            RecomputeSwitchUserEnabled();
        }

        /// <summary>
        /// Null counts as false. For example, if the flag is true and the policy becomes null,
        /// isEnabled is false, so the change is logged and the flag is cleared; an unchanged result
        /// logs nothing.
        /// </summary>
        private void RecomputeSwitchUserEnabled()
        {
            lock (policyLock)
            {
                bool isEnabled = switchUserPolicy ?? false;
                if (IsSwitchUserEnabled != isEnabled) { Log2.Info("IsSwitchUserEnabled recomputed: policy={Policy}, result={Result}", switchUserPolicy, isEnabled); IsSwitchUserEnabled = isEnabled; }
            }
        }

        /// <summary>
        /// Runs when the UI-callback holder changes. Only while logged out is the UI client, if
        /// any, told to sign out with a null argument.
        /// </summary>
        private void OnSessionSignedOut(object sender, EventArgs e)
        {
            if (loginState.Status == LoginStatus.LoggedOut)
            {
                GetUiCallbackClient()?.OnSignOut(null);
            }
        }

        /// <summary>
        /// True only for silent SSO sign-ins; every other login type, Unknown included, gives
        /// false.
        /// </summary>
        public Task<bool> IsSecurityCheckNotNeededForSpecificSignIn()
        {
            if (loginState.LoginType == LoginType.SilentSso) { return Task.FromResult(true); }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Sets the status first, then clears Sid and ProgressMessage to null (the constructor uses
        /// empty strings), notifies listeners, and finally marks the login provider NotReady.
        /// </summary>
        private void ResetLoginState()
        {
            SetLoginStatus(LoginStatus.LoggedOut);
            loginState.Sid = null;
            loginState.ProgressMessage = null;
            NotifyLoginStateChanged(loginState);
            connectionEvaluator?.UpdateProviderState("login", ProviderReadiness.NotReady);
        }

        /// <summary>
        /// Returns the payload's "iss" claim as a string. Input that doesn't split into exactly
        /// three dot-separated parts gives null, so "a.b" gives null. A null token, bad base64url
        /// or bad JSON throws inside the try, is logged, and also gives null.
        /// </summary>
        internal static string ExtractJwtIssuer(string jwt)
        {
            try
            {
                string[] parts = jwt.Split('.');
                if (parts.Length != 3) { return null; }
                byte[] payload = P81JwtPayload.Base64UrlDecode(parts[1]);
                return JObject.Parse(Encoding.UTF8.GetString(payload))["iss"]?.ToString();
            }
            catch (Exception ex) { Log2.Error(ex, "Failed to extract issuer from JWT token"); return null; }
        }

        /// <summary>
        /// Replaces the shared source under the lock so CancelLogin always cancels the newest
        /// sign-in; the earlier source is neither cancelled nor disposed here.
        /// </summary>
        private CancellationTokenSource CreateLoginCancellationSource()
        {
            lock (cancellationLock)
            {
                cancellation = new CancellationTokenSource();
                return cancellation;
            }
        }

        /// <summary>
        /// Clears the shared field only if it still holds this source, so finishing an older
        /// sign-in does not drop a newer sign-in's source. The source is cancelled and disposed
        /// either way, and failures are only logged.
        /// </summary>
        private void ReleaseLoginCancellationSource(CancellationTokenSource source)
        {
            if (source == null) { return; }
            lock (cancellationLock)
            {
                if (cancellation == source) { cancellation = null; }
            }
            try { source.Cancel(); source.Dispose(); }
            catch (Exception ex) { Log2.Warn(ex, "Failed to dispose the login cancellation token source"); }
        }

        /// <summary>
        /// Counts as success only when result is non-null and LoginSucceeded is true. A null result
        /// is reported as a failure with the Unknown silent-SSO error, and reporting errors are
        /// swallowed so they cannot affect the sign-in.
        /// </summary>
        private void ReportSilentSsoOutcome(LoginCallResult result)
        {
            try
            {
                ReportingEvent outcomeEvent = result?.LoginSucceeded == true
                    ? ReportingEventV2.BuildLoginSilentSsoSucceededEvent(DateTime.UtcNow)
                    : ReportingEventV2.BuildLoginSilentSsoFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(SilentSsoError.Unknown));
                eventReporter.ReportEvent(outcomeEvent);
            }
            catch (Exception ex) { Log2.Warn(ex, "[SilentSSO] Could not report the SSO outcome event."); }
        }

        /// <summary>
        /// Finds the SID of the process owner and hands it to CertificateManager. Any failure, such
        /// as a lookup that throws or returns null, is logged and nothing is recorded.
        /// </summary>
        private void RecordSessionOwner(int processId)
        {
            try
            {
                SecurityIdentifier owner = GetProcessOwnerSid(processId);
                CertificateManager.SetSessionUserSid(owner.Value);
                Log2.Info("Recorded session owner " + owner.Value + ".");
            }
            catch (Exception ex)
            {
                Log2.Warn(ex, $"Could not record the session owner for pid {processId}; a later user switch may be treated as a device with no recorded owner.");
            }
        }

        /// <summary>
        /// Network issues are retryable. Below 500 only 429 retries, so 404 gives false and 429
        /// gives true; 500 and above, such as 503, give true. With no status and no network issue
        /// the result is false.
        /// </summary>
        private static bool IsRetryableHttpError(HttpClientException exception)
        {
            if (exception.NetworkIssue) { return true; }
            if (exception.HttpStatus.HasValue)
            {
                if ((int)exception.HttpStatus.Value < 500) { return exception.HttpStatus.Value == HttpStatusCode.TooManyRequests; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws synchronously because the method is not async, so callers get the exception at
        /// the call instead of a faulted task.
        /// </summary>
        public Task<LoginCallResult> ImplicitLogin(LoginArgs exception)
        {
            throw new UnauthorizedAccessException("Implicit login disabled for security");
        }

        public Task<LoginCallResult> LoginWithImplicitToken(LoginArgs a)
        {
            throw new UnauthorizedAccessException("Implicit login disabled for security");
        }

        /// <summary>
        /// The token is cancelled before loginLock is taken, so a sign-in that holds the lock can
        /// see the cancellation and give the lock up instead of running to its end while
        /// CancelLogin waits.
        /// </summary>
        public void CancelLogin()
        {
            lock (cancellationLock)
            {
                try
                {
                    if (cancellation != null)
                    {
                        cancellation.Cancel();
                        Log2.Info("Login cancellation initiated, waiting for completion...");
                    }
                }
                catch (Exception ex)
                {
                    Log2.Warn(ex, "login token cancellation failed");
                }
            }

            try
            {
                // Blocks until any sign-in or other holder releases the lock, so the status read
                // next is settled.
                loginLock.Wait(nameof(CancelLogin));
                LoginStatus current = loginState.Status;
                if (current == LoginStatus.LoggedOut)
                {
                    Log2.Info("User " + CertificateManager.CurrentUserSession?.Sid + " logged out");
                    return;
                }
                if (current == LoginStatus.LoggedIn)
                {
                    Log2.Info("User " + CertificateManager.CurrentUserSession?.Sid + " already logged in, quitting...");
                    // A sign-in that finished before the cancellation took effect is undone by
                    // logging out synchronously while the lock is still held.
                    LogoutImpl(null, true).GetAwaiter().GetResult();
                    return;
                }
                // Any other status, such as one still logging in, is only logged and left
                // unchanged.
                Log2.Warn($"Incorrect login state after {nameof(CancelLogin)}: {loginState.Status}");
            }
            finally
            {
                // Runs on the early returns too, so the lock is never left held.
                loginLock.Release(nameof(CancelLogin));
            }
        }

        /// <summary>
        /// Handle idle state change events for logging purposes
        /// </summary>
        private void OnIdleStateChanged(object sender, IdleStateChangedEventArgs e)
        {
            // Logs only; the catch keeps an exception from escaping into the power-event source.
            try { Log2.Trace($"Idle state changed: IsIdle={e.IsIdle}, Duration={e.IdleDuration.TotalMinutes:F1} minutes"); }
            catch (Exception ex) { Log2.Error(ex, "Error handling idle state change"); }
        }

        /// <summary>
        /// Exceptions are logged here so that a failure cannot propagate into the profile-save path
        /// that raised the event.
        /// </summary>
        private void OnProfileChanged(object sender, EventArgs e)
        {
            try { UpdateIdleMonitoringSettings(); }
            catch (Exception ex) { Log2.Error(ex, "Error updating idle monitoring settings after profile change"); }
        }

        /// <summary>
        /// Does nothing unless the user is logged in and the profile has a SignOutOnIdle section.
        /// Troubleshooting values override the profile.
        /// </summary>
        private void UpdateIdleMonitoringSettings()
        {
            if (loginState.Status != LoginStatus.LoggedIn || SessionStore.GetCurrentUserProfile()?.SignOutOnIdle == null) { return; }
            try
            {
                bool isIdleMonitoringEnabled; int idleTimeoutMinutes;
                if (Troubleshooting.IsEnabled()) { isIdleMonitoringEnabled = Troubleshooting.IdleMonitoringEnabled(); idleTimeoutMinutes = Troubleshooting.IdleTimeoutMinutes(); }
                else { isIdleMonitoringEnabled = SessionStore.GetCurrentUserProfile().SignOutOnIdle.SignOutOnIdleEnabled; idleTimeoutMinutes = SessionStore.GetCurrentUserProfile().SignOutOnIdle.IdleTimeoutMinutes; }
                // Compares against what idleMonitor reports through IsRunning and GetExitCode. For
                // example, a profile with monitoring enabled and a 30-minute timeout, against a
                // monitor running with 15, differs, so both are set and a restart is queued; equal
                // values change nothing.
                if (idleMonitor.IsRunning() != isIdleMonitoringEnabled || idleMonitor.GetExitCode() != idleTimeoutMinutes)
                {
                    Log2.Info($"Updating idle monitoring settings: IsEnabled={isIdleMonitoringEnabled}, IdleTimeoutMinutes={idleTimeoutMinutes}");
                    idleMonitor.SetRunning(isIdleMonitoringEnabled);
                    idleMonitor.SetExitCode(idleTimeoutMinutes);
                    // Started on the thread pool and not awaited, so the profile handler returns
                    // without waiting for the restart.
                    _ = Task.Run(() => RestartIdleMonitoringAsync());
                }
            }
            catch (Exception ex) { Log2.Error(ex, "Error in UpdateIdleMonitoringSettings"); }
        }
    }
}
