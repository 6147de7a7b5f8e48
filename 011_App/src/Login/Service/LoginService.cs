/*
 * Coordinates signing a Windows user in and out. A sign-in either validates an identity token or
 * restores a saved or pre-login session, then registers device certificates, opens the SDP
 * channel, waits for security checks and announces the session to listeners. Login,
 * AutoLoginWithSid, CancelLogin and Logout all serialize on one semaphore. Each login attempt
 * publishes its own CancellationTokenSource in a shared field so CancelLogin can signal it. A
 * single mutable LoginState object is updated throughout and pushed through OnLoginStateChanged to
 * the event, the service callback and SDP v2 event processing. GetLoginStatus returns that same
 * object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Osquery;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using sdpv2.api.constants;
using Vpn.Wifi.Service;

namespace Login.Service
{
    /// <summary>
    /// Extends LoginHubBase, which supplies SdpV2Channel, SdpV2Manager, UserCertificates and
    /// UserProfileManager. This class drives them through the login and logout sequences and
    /// reports state to the UI and to session listeners.
    /// </summary>
    public class LoginService : LoginHubBase, ILoginSvc, ILoginSvcProvider
    {
        /// <summary>
        /// Shared by every instance and by the static ExtractJwtIssuer, which logs decode failures
        /// through it.
        /// </summary>
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IEventReporter _eventReporter;
        private readonly IEnumerable<ISessionListener> _userSessionAware;
        /// <summary>
        /// One semaphore serializes Login, AutoLoginWithSid, CancelLogin and Logout. SignOut does
        /// not take it itself, and every caller in this class already holds it when calling
        /// SignOut.
        /// </summary>
        private readonly LoggingSemaphoreLock _loginAndLogoutLock;
        private readonly DnsRedirector _dnsRedirector;
        private readonly FirewallAuthorizer dnsProtectionWrapper;
        private readonly WireguardTunnelHandler wireguardTunnelHandler;
        private readonly SwgConfigManager swgConfigManager;
        private readonly UserConfigManager userConfigManager;
        private readonly GlobalConfigManager globalConfigManager;
        private readonly SmbCache smbCache;
        /// <summary>
        /// Its cache is pre-warmed each time a tenant and SID become known. The call results are
        /// not awaited, so login never waits for warming to finish.
        /// </summary>
        private readonly JwtCacheProvider _jwtCacheProvider;
        private readonly NetworksProvider _networksProvider;
        private readonly ILoginSvcCallback _loginSvcCallback;
        private readonly IEventReportingSvc eventReportingSvc;
        private readonly WifiService _wifiService;
        private readonly VpnSessionService _vpnService;
        private readonly CallbackHolder<ISvcToUiCallbacks> _callbacks;

        /// <summary>
        /// Raised by OnLoginStateChanged. Every caller passes _currentLoginState, so handlers
        /// receive the live shared object rather than a snapshot.
        /// </summary>
        public event Action<LoginState> LoginStatusChanged;

        /// <summary>
        /// Created once in the constructor and mutated in place by every login, logout and reset
        /// step. It is never replaced.
        /// </summary>
        private LoginState _currentLoginState;

        private AutoLogoutBase _autoLogoutProvider;

        private readonly TenantManager _tenantManager;

        /// <summary>
        /// Replaced by a fresh source at the start of each login attempt and set to null when that
        /// attempt ends. Helpers such as AssignUserToDeviceWithRetryAsync and AfterLogin read its
        /// Token directly from the field during an attempt.
        /// </summary>
        private CancellationTokenSource _loginCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Guards only the swap and the cancel of _loginCancellationTokenSource, not the rest of
        /// the login state.
        /// </summary>
        private object _cancelTokenSync = new object();

        /// <summary>
        /// When false, SignOut also awaits a reset of the DNS redirector.
        /// </summary>
        private bool _eventProcessingEnabled = true;

        private readonly SecurityCheckService _securityCheckService;

        private readonly IdleMonitoringProvider _idleMonitoringProvider;

        private readonly IdleTimeProvider _idleTimeProvider;

        private readonly WorkspaceService _workspaceService;

        /// <summary>
        /// Mirrors the switch-users feature flag. It is set from the flag's current value in the
        /// constructor and updated through the subscription callback.
        /// </summary>
        private bool _isSwitchUserEnabled;

        private VpnSessionService VpnService => _vpnService;

        private CallbackHolder<ISvcToUiCallbacks> Callbacks => _callbacks;

        /// <summary>
        /// Null when the holder itself is null or no UI callback is currently registered. Every UI
        /// notification in this class therefore uses the null-conditional call.
        /// </summary>
        private ISvcToUiCallbacks UiCallbacks => Callbacks?.Callback;

        public bool IsEventProcessingEnabled()
        {
            return _eventProcessingEnabled;
        }

        public void SetEventProcessingEnabled(bool value)
        {
            _eventProcessingEnabled = value;
        }

        public SecurityCheckService GetSecurityCheckService()
        {
            return _securityCheckService;
        }

        /// <summary>
        /// Reads and writes act on the shared login state. Login, AutoLoginWithSid, AfterLogin and
        /// SignOut also overwrite this value as they progress.
        /// </summary>
        public LoginType GetLoginType()
        {
            return _currentLoginState.LoginType;
        }

        public void SetLoginType(LoginType value)
        {
            _currentLoginState.LoginType = value;
        }

        public bool IsSwitchUserEnabled()
        {
            return _isSwitchUserEnabled;
        }

        private void SetSwitchUserEnabled(bool value)
        {
            _isSwitchUserEnabled = value;
        }

        /// <summary>
        /// Stores the dependencies, builds a logged-out initial state from whatever profile is
        /// current, and hooks idle, UI-callback, profile and feature-flag notifications. Once
        /// constructed, these handlers can run at any time, even before the first login.
        /// </summary>
        public LoginService(
            SdpChannel sdpV2Channel,
            NetworkStateProvider networkStateProvider,
            UserDeviceContext userCertificates,
            SecurityCheckService securityCheckService,
            DnsRedirector dnsRedirector,
            VpnSessionService vpnService,
            FirewallAuthorizer dnsProtectionWrapper,
            WireguardTunnelHandler wireguardTunnelHandler,
            CallbackHolder<ISvcToUiCallbacks> callbacks,
            ServiceOptions serviceOptions,
            IEnumerable<ISessionListener> userSessionAware,
            NetworksProvider networksProvider,
            ILoginSvcCallback loginSvcCallback,
            SwgConfigManager swgConfigManager,
            UserConfigManager userConfigManager,
            GlobalConfigManager globalConfigManager,
            SmbCache smbCache,
            IEventReportingSvc eventReportingSvc,
            WifiService wifiService,
            AutoLogoutBase autoLogoutProvider,
            TenantManager tenantManager,
            IdleMonitoringProvider idleMonitoringProvider,
            IdleTimeProvider idleTimeProvider,
            IEventReporter eventReporter,
            WorkspaceService workspaceService,
            JwtCacheProvider jwtCacheProvider
        )
            : base(sdpV2Channel, networkStateProvider, userCertificates, serviceOptions)
        {
            _loginAndLogoutLock = new LoggingSemaphoreLock() { LogOnlyContention = false };
            _securityCheckService = securityCheckService;
            _dnsRedirector = dnsRedirector;
            this.dnsProtectionWrapper = dnsProtectionWrapper;
            this.wireguardTunnelHandler = wireguardTunnelHandler;
            _vpnService = vpnService;
            _callbacks = callbacks;
            // Materializing the listeners once fixes the set that SendStatusToUserSessionAware
            // iterates and NotifyPreLoginSessionAsync counts for the life of this service.
            _userSessionAware = userSessionAware.ToList();
            _networksProvider = networksProvider;
            _loginSvcCallback = loginSvcCallback;
            this.globalConfigManager = globalConfigManager;
            this.userConfigManager = userConfigManager;
            this.swgConfigManager = swgConfigManager;
            this.smbCache = smbCache;
            this.eventReportingSvc = eventReportingSvc;
            _wifiService = wifiService;
            _tenantManager = tenantManager;
            _idleMonitoringProvider = idleMonitoringProvider;
            _idleTimeProvider = idleTimeProvider;
            _eventReporter = eventReporter;
            _workspaceService = workspaceService;
            _jwtCacheProvider = jwtCacheProvider;

            // With no current profile, TenantId and UserName start as null. Sid and
            // ProgressMessage start as empty strings, while ResetLoginStatus later sets them to
            // null.
            _currentLoginState = new LoginState()
            {
                TenantId = UserProfileManager.CurrentUserProfile?.TenantId,
                UserName = UserProfileManager.CurrentUserProfile?.UserName,
                Status = LoginStatus.LoggedOut,
                ProgressMessage = string.Empty,
                Sid = string.Empty,
                LoginType = LoginType.None
            };

            _autoLogoutProvider = autoLogoutProvider;

            // Subscribe to idle changed events
            _idleMonitoringProvider.IdleChanged += OnIdleChanged;

            // Lets a UI callback that attaches while nobody is signed in learn the logged-out
            // state immediately.
            Callbacks.CallbackChanged += OnCallbackChanged;

            UserProfileManager.OnUserProfileChanged += OnUserProfileChanged;

            // Initialize IsSwitchUserEnabled based on current feature flag value
            SetSwitchUserEnabled(globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.switch.users.enabled", UpdateIdleSwitchUserFlag));
        }

        /// <summary>
        /// Despite its name, this only logs and stores the switch-users flag. Idle settings are
        /// untouched.
        /// </summary>
        private void UpdateIdleSwitchUserFlag(bool value)
        {
            Log.Info($"Switch user feature flag changed. New value: {value}");
            SetSwitchUserEnabled(value);
        }

        private void OnCallbackChanged(object sender, EventArgs e)
        {
            // Only the logged-out state is announced. A UI attaching during or after a login gets
            // nothing from this handler, and the sign-out notification is null.
            if (_currentLoginState.Status == LoginStatus.LoggedOut)
            {
                UiCallbacks?.OnSignOut(null);
            }
        }

        /// <summary>
        /// Completes synchronously. The result is true only when the stored LoginType is
        /// ImplicitToken. Login records that type as None, so in the code shown it can come only
        /// from SetLoginType.
        /// </summary>
        public Task<bool> IsSecurityCheckNotNeededForSpecificSignIn()
        {
            if (_currentLoginState.LoginType == LoginType.ImplicitToken)
            {
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Rolls a failed or cancelled attempt back to LoggedOut. It clears Sid and ProgressMessage
        /// to null but keeps TenantId, UserName and LoginType. Raising the change re-enables SDP v2
        /// event processing and notifies the auto-logout provider.
        /// </summary>
        private void ResetLoginStatus()
        {
            _currentLoginState.Status = LoginStatus.LoggedOut;
            _currentLoginState.Sid = null;
            _currentLoginState.ProgressMessage = null;
            OnLoginStateChanged(_currentLoginState);
        }

        /// <summary>
        /// Reads the issuer claim from an unverified JWT payload. For a token "h.p.s", it splits
        /// into three parts, base64url-decodes "p", parses it as JSON and returns its "iss" value.
        /// A two- or four-part token returns null. Bad base64 or bad JSON is logged and returns
        /// null, and so does a null token, whose Split call throws inside the try.
        /// </summary>
        internal static string ExtractJwtIssuer(string token)
        {
            try
            {
                // JWT tokens have three parts separated by dots
                var parts = token.Split('.');
                if (parts.Length != 3)
                {
                    return null;
                }

                // Decode the payload (second part)
                var payload = parts[1];
                var payloadBytes = P81JwtPayload.Base64UrlDecode(payload);
                var payloadJson = Encoding.UTF8.GetString(payloadBytes);

                var jObject = JObject.Parse(payloadJson);

                // A payload with no "iss" property yields null through the null-conditional call.
                return jObject["iss"]?.ToString();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to extract issuer from JWT token");
                return null;
            }
        }

        /// <summary>
        /// Explicit sign-in from an identity token. It validates the issuer, creates an SDP session
        /// through the web API, configures certificates and runs AfterLogin with certificate
        /// cleaning. The result is success, or a failure whose Error is chosen by
        /// ProcessLoginResultFailure. Cleanup in the finally runs on every path, including early
        /// returns.
        /// </summary>
        public async Task<LoginCallResult> Login(LoginArgs args)
        {
            // A new source for each attempt. It is published before the semaphore is awaited, so
            // CancelLogin can signal an attempt that is still queued behind another login or
            // logout.
            var loginCts = new CancellationTokenSource();
            try
            {
                // An ImplicitToken request is stored as None.
                // IsSecurityCheckNotNeededForSpecificSignIn therefore returns false and the
                // security checks still run on this path.
                _currentLoginState.LoginType = args.loginType == LoginType.ImplicitToken ? LoginType.None : args.loginType;

                // Set up a new cancellation token source for this login attempt;
                // it is stored in the field so that CancelLogin can cancel it
                lock (_cancelTokenSync)
                {
                    _loginCancellationTokenSource = loginCts;
                }

                // Paired with FinishFlow in the finally, so every exit closes the LOGIN flow.
                BasicLogger.StartFlow("LOGIN");

                await _loginAndLogoutLock.WaitAsync(nameof(Login));

                // Throws when the client process can't be resolved or its profile can't be loaded.
                // The generic catch then turns that into the default "please try later" error.
                var userSession = CreateUserSessionAndLoadProfile(args.clientPid);
                // Each explicit login gets a fresh session id. SignOut sets it back to null.
                UserProfileManager.CurrentUserProfile.SessionId = Guid.NewGuid().ToString();

                var jwtPayload = P81JwtPayload.Parse(args.idToken);
                // The issuer, or null when ExtractJwtIssuer cannot read it, is checked by
                // IsValidDomain. A rejection returns early through ProcessLoginResultFailure.
                // UnauthorizedAccessException matches no specific case there, so the user sees the
                // generic login error.
                if (!ConfigurationManager.IsValidDomain(ExtractJwtIssuer(args.idToken), out var errorMessage))
                {
                    Log.Error($"JWT issuer validation failed: {errorMessage}");
                    return ProcessLoginResultFailure(new UnauthorizedAccessException($"Invalid authentication server: {errorMessage}"));
                }

                var auth = new SmbWebApiAuth(jwtPayload.RawJwt, jwtPayload.TenantId, null);
                var smbApiClient = WebApi.NewSmbWebApiClient(eventReportingSvc);
                // The first progress report moves the state to LoggingIn, which also disables SDP
                // v2 event processing through OnLoginStateChanged. Only a later LoggedOut
                // transition turns it back on.
                ReportLoginProgress(ProgressMessageKeys.Login);

                Session sdpSession = null;
                // Creating the SDP session and configuring certificates happen between the lock
                // and unlock of the token store. The finally unlocks even when CreateSdpSession
                // throws.
                UserCertificates.LockTokensForUpdate();
                try
                {
                    sdpSession = smbApiClient.CreateSdpSession(auth);
                    UserCertificates.Configure(jwtPayload.TenantId, sdpSession);
                }
                finally
                {
                    UserCertificates.UnlockTokensForUpdate();
                }
                // The final argument true makes AfterLogin delete local tenant certificates before
                // generating new ones. That happens only on this explicit path.
                await AfterLogin(userSession, sdpSession, jwtPayload.TenantId, jwtPayload.Name, true);

                // Passes the session held by UserCertificates rather than the local sdpSession.
                // AfterLogin reads from that store when it re-saves the protected session.
                _autoLogoutProvider.NotifyLoggedIn(UserCertificates.SdpSession);

                // Login type becomes Login only after AfterLogin returns. Each catch below sets it
                // back to None.
                _currentLoginState.LoginType = LoginType.Login;
                return SendLoginCallResultOk();
            }
            catch (DpcCheckFailedException ex)
            {
                _currentLoginState.LoginType = LoginType.None;
                Log.Error($"DPC Check Failed, Login Cancelled Exception:{ex.Message}");
                return ProcessLoginResultFailure(ex);
            }
            catch (SecurityCheckException ex)
            {
                _currentLoginState.LoginType = LoginType.None;
                Log.Error($"Login Failed. Security check not started. Exception:{ex.Message}");
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception ex)
            {
                _currentLoginState.LoginType = LoginType.None;
                return ProcessLoginResultFailure(ex);
            }
            finally
            {
                // Catches attempts that failed after reporting progress but before AfterLogin
                // settled the status. AfterLogin's own finally has already moved its failures to
                // LoggedOut without raising a change, so this branch does not fire for those.
                if (_currentLoginState.Status == LoginStatus.LoggingIn)
                {
                    ResetLoginStatus();
                }

                _loginAndLogoutLock.Release(nameof(Login));
                BasicLogger.FinishFlow("LOGIN");

                // Ensure this attempt's token source is removed after login completes
                lock (_cancelTokenSync)
                {
                    // Clears the field only if it still points at this attempt's source. A newer
                    // attempt that has since replaced it keeps its own token.
                    if (_loginCancellationTokenSource == loginCts)
                    {
                        _loginCancellationTokenSource = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the current idle time from the idle time provider
        /// </summary>
        /// <returns>Current idle time, or TimeSpan.Zero if unavailable</returns>
        public async Task<TimeSpan> GetIdleTimeAsync()
        {
            try
            {
                // Any provider failure is logged at debug level and reported as zero idle time.
                // Callers cannot tell a failure apart from an idle time of zero.
                return await _idleTimeProvider.GetCurrentIdleTimeAsync();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to get idle time from provider");
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Both implicit variants are non-async and throw directly. Callers get the exception at
        /// the call itself rather than from awaiting a faulted task.
        /// </summary>
        public Task<LoginCallResult> ImplicitLogin(LoginArgs a)
        {
            throw new UnauthorizedAccessException("Implicit login disabled for security");
        }

        public Task<LoginCallResult> ImplicitLoginWithSid(LoginArgs a)
        {
            throw new UnauthorizedAccessException("Implicit login disabled for security");
        }

        /// <summary>
        /// Cancels any ongoing login process by signaling the cancellation token
        /// </summary>
        public void CancelLogin()
        {
            // First signal cancellation to any ongoing login operation
            lock (_cancelTokenSync)
            {
                try
                {
                    // Besides cancelling the token, setting CancelAutoSignIn makes a later
                    // AutoLoginWithSid skip quick session restore, because that check requires the
                    // flag to be false.
                    if (_loginCancellationTokenSource != null)
                    {
                        _loginCancellationTokenSource.Cancel();
                        UserCertificates.CancelAutoSignIn = true;
                        Log.Info("Login cancellation initiated, waiting for completion...");
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "login token cancellation failed");
                }
            }

            try
            {
                // Blocks the calling thread until any login or logout in progress releases the
                // semaphore. The switch below therefore sees the settled outcome of the attempt
                // that was cancelled.
                _loginAndLogoutLock.Wait(nameof(CancelLogin));

                // do NOT use _currentLoginState.Status != LoginStatus.LoggedIn  instead of the following switch
                switch (_currentLoginState.Status)
                {
                    case LoginStatus.LoggedOut:
                        Log.Info("User " + UserCertificates.CurrentUserSession?.GetUserSid() + " logged out");
                        return;
                    // The attempt finished before cancellation took effect, so it is undone here.
                    // SignOut is called directly because Logout would wait on the semaphore this
                    // method already holds. keepSession true skips the device logout and the
                    // clearing of auth data.
                    case LoginStatus.LoggedIn:
                        Log.Info("User " + UserCertificates.CurrentUserSession?.GetUserSid() + " already logged in, quitting...");
                        SignOut(null, true).GetAwaiter().GetResult();
                        return;
                    // LoggingIn or LoggingOut should not survive once the semaphore has been
                    // acquired, so such a state is only logged as an error.
                    default:
                        Log.Error($"Incorrect login state after {nameof(CancelLogin)}: {_currentLoginState.Status}");
                        break;
                }
            }
            finally
            {
                _loginAndLogoutLock.Release(nameof(CancelLogin));
            }
        }

        /// <summary>
        /// GetProcessSid runs before AutoLoginWithSid's try block. An unknown pid or a null owner
        /// SID therefore escapes as an exception instead of becoming a failed LoginCallResult.
        /// </summary>
        public async Task<LoginCallResult> AutoLogin(AutoLoginArgs a)
        {
            _currentLoginState.LoginType = LoginType.AutoLoginWithSid;
            UserCertificates.UserName = a.userName;
            var clientProcSid = GetProcessSid(a.clientPid);
            LoginCallResult result = await AutoLoginWithSid(clientProcSid, a.userPrincipalName);
            return result;
        }

        /// <summary>
        /// Assigns the device to the signed-in user on the backend. Network-level HTTP failures are
        /// retried every five seconds with no attempt limit, and any other HTTP failure is
        /// rethrown. Cancellation of the shared login token ends the loop by throwing from the call
        /// or from Task.Delay. On success, the SID is recorded as the session user.
        /// </summary>
        private async Task AssignUserToDeviceWithRetryAsync(SmbWebApiClient smbApiClient, string userSid, string userEmail, string tenantId)
        {
            const int NETWORK_RETRY_DELAY = 5000;

            Log.Info($"AssignUserToDeviceWithRetryAsync called with userSid: {userSid}, userEmail: {userEmail}, tenantid: {tenantId}");
            // With no principal name, UserCertificates builds a local email from the tenant, and
            // that address is sent in the activation data instead.
            if (string.IsNullOrWhiteSpace(userEmail))
            {
                userEmail = UserCertificates.BuildLocalUserEmail(tenantId);
                Log.Warn($"User principal name is empty, using local email {userEmail} instead.");
            }

            while (true)
            {
                try
                {
                    var deviceId = UserCertificates.InstallationId;
                    Log.Info($"CurrentUserProfile.TenantId: {tenantId} deviceId: {deviceId}");
                    var activationData = new ActivationData
                    {
                        Email = userEmail
                    };
                    // The token is read from the field on every iteration, so it follows the
                    // attempt that is current at that moment.
                    var userInfo = await smbApiClient.AssignUserToDeviceAsync(tenantId, deviceId, activationData, _loginCancellationTokenSource.Token);
                    Log.Info($"AssignUserToDeviceAsync completed successfully with userId: {userInfo.UserId}");

                    // Update the backend user SID in UserCertificates for security monitoring
                    UserCertificates.SetSessionUserSid(userSid);
                    break;
                }
                catch (HttpClientException ex)
                {
                    if (!ex.NetworkIssue)
                    {
                        throw;
                    }

                    Log.Warn("AssignUserToDevice failed due to network problems, retrying...");
                    await Task.Delay(NETWORK_RETRY_DELAY, _loginCancellationTokenSource.Token);
                }
            }
        }

        /// <summary>
        /// Only logs the transition. Any sign-out on idle is not performed here.
        /// </summary>
        private void OnIdleChanged(object sender, IdleStateChangedEventArgs e)
        {
            try
            {
                Log.Info($"Idle state changed: IsIdle={e.IsIdle}, Duration={e.Duration.TotalMinutes:F1} minutes");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling idle state change");
            }
        }

        /// <summary>
        /// A profile change can carry new sign-out-on-idle settings. Failures are logged so they
        /// never escape into the profile manager's event.
        /// </summary>
        private void OnUserProfileChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateIdleMonitoringSettings();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating idle monitoring settings after profile change");
            }
        }

        /// <summary>
        /// Applies idle settings only while logged in and only when the profile has a SignOutOnIdle
        /// section. Troubleshooting values take precedence over the profile. The monitor is
        /// restarted only when a value actually differs. For example, a provider at enabled/30
        /// minutes with a profile now at enabled/15 minutes gets 15 and a restart, while identical
        /// values do nothing.
        /// </summary>
        private void UpdateIdleMonitoringSettings()
        {
            if (_currentLoginState.Status != LoginStatus.LoggedIn || UserProfileManager.CurrentUserProfile?.SignOutOnIdle == null)
            {
                return;
            }

            try
            {
                bool isEnabled;
                int idleTimeoutMinutes;
                if (Troubleshooting.IsEnabled())
                {
                    isEnabled = Troubleshooting.IdleMonitoringEnabled();
                    idleTimeoutMinutes = Troubleshooting.IdleTimeoutMinutes();
                }
                else
                {
                    isEnabled = UserProfileManager.CurrentUserProfile.SignOutOnIdle.SignOutOnIdleEnabled;
                    idleTimeoutMinutes = UserProfileManager.CurrentUserProfile.SignOutOnIdle.IdleTimeoutMinutes;
                }

                if (_idleMonitoringProvider.IsEnabled != isEnabled || _idleMonitoringProvider.IdleTimeoutMinutes != idleTimeoutMinutes)
                {
                    Log.Info($"Updating idle monitoring settings: IsEnabled={isEnabled}, IdleTimeoutMinutes={idleTimeoutMinutes}");
                    _idleMonitoringProvider.IsEnabled = isEnabled;
                    _idleMonitoringProvider.IdleTimeoutMinutes = idleTimeoutMinutes;
                    // The restart runs on the thread pool and is not awaited, so the
                    // profile-change event returns at once. RestartIdleMonitorAsync logs its own
                    // errors.
                    Task.Run(RestartIdleMonitorAsync);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in UpdateIdleMonitoringSettings");
            }
        }

        private async Task RestartIdleMonitorAsync()
        {
            try
            {
                // Stop must complete before Start, so the new enabled flag and timeout set on the
                // provider take effect. A failure in either step is only logged.
                await _idleMonitoringProvider.StopAsync();
                await _idleMonitoringProvider.StartAsync();
                Log.Info("Idle monitoring service restarted with new settings");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to restart idle monitoring service with new settings");
            }
        }

        /// <summary>
        /// Returns a task that completes when SdpV2Manager reports Disconnected. If it is already
        /// disconnected, the task is complete immediately. There is no timeout, so the task stays
        /// pending until that state event arrives.
        /// </summary>
        private Task DisconnectFromSdpV2Async()
        {
            if (SdpV2Manager.State == ChannelState.Disconnected)
            {
                Log.Debug("Already disconnected from sdpv2, exiting");
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource();
            Log.Debug("Subscribing to SDPV2Manager.OnStateChange to wait for Disconnected state.");

            // Declared before assignment so the lambda can refer to itself and unsubscribe once it
            // sees Disconnected.
            EventHandler<ChannelState> onStateChange = null;
            onStateChange = (sender, state) =>
            {
                Log.Debug($"OnStateChange event received: {state}");
                if (state == ChannelState.Disconnected)
                {
                    Log.Info("SDPV2Manager reached Disconnected state. Unsubscribing event handler and completing task.");
                    SdpV2Manager.OnStateChange -= onStateChange;
                    tcs.TrySetResult();
                }
            };

            // Subscribing before calling Disconnect ensures a Disconnected event raised during the
            // call itself is not missed.
            SdpV2Manager.OnStateChange += onStateChange;
            SdpV2Manager.Disconnect();
            return tcs.Task;
        }

        /// <summary>
        /// Used only when the switch-users flag is off. It logs both SIDs and returns a failure
        /// carrying the SwitchUserDisabled error.
        /// </summary>
        private LoginCallResult HandleUserSwitchScenarios(string previousUserSid, string newUserSid)
        {
            Log.Info("Switch user reassignment is disabled by feature flag. User switch detected from " + previousUserSid + " to " + newUserSid);
            return SendLoginCallResultBad(NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.SwitchUser, NotificationMessageKeys.SwitchUserDisabled));
        }

        /// <summary>
        /// Silent sign-in for the Windows user who owns the calling process. It first tries a
        /// pre-login session, then a same-user relaunch or a sign-out of another user, then a
        /// legacy encryption migration. After that it tries quick restore of the saved session, and
        /// finally tenant validation or device reassignment. Only the pre-login, same-user and
        /// restored-session paths report success. Every branch of the tenant-validation fallback
        /// returns a failed result, even when it has started an SDP v2 connection in the
        /// background.
        /// </summary>
        public async Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier clientProcSid, string userPrincipalName)
        {
            var loginCts = new CancellationTokenSource();
            try
            {
                lock (_cancelTokenSync)
                {
                    // Published before waiting on the semaphore, as in Login, so CancelLogin can
                    // reach an attempt that is still queued.
                    _loginCancellationTokenSource = loginCts;
                }

                await _loginAndLogoutLock.WaitAsync(nameof(AutoLoginWithSid));

                // Checked after the semaphore is taken. The finally still releases it on this
                // early return.
                if (clientProcSid == null)
                {
                    Log.Error("AutoLoginWithSid called with null clientProcSid");
                    return SendLoginCallResultBad();
                }

                // Check if we have a pre-login session ready (from Session0 mode)
                // This happens when transitioning from Session 0 to the user's session
                if (_workspaceService.HasActivePreLoginSession())
                {
                    // Consuming the session takes it from the workspace service. If restoration
                    // fails below, the normal login path runs without it.
                    var preLoginState = _workspaceService.ConsumePreLoginSession();
                    Log.Info($"[PreLogin] Detected active pre-login session, restoring for user {clientProcSid.Value}");
                    Log.Info($"[PreLogin] Pre-login backend UserId: {preLoginState.GetBackendUserId()}, TenantId: {preLoginState.GetUserProfile()?.TenantId}");

                    try
                    {
                        await ApplyPreLoginSessionAsync(preLoginState, clientProcSid.Value, _loginCancellationTokenSource.Token);
                        // Not awaited. The discarded task lets warming run alongside the rest of
                        // the restore.
                        _jwtCacheProvider.PreWarmJwtCacheAsync(UserCertificates?.TenantId, UserCertificates?.InstallationId, "00000000", clientProcSid.Value);
                        Log.Info("[PreLogin] Session restoration completed successfully");

                        // Explicitly ensure PreLogin mode is cleared on success path
                        Log.Info("[PreLogin] Clearing PreLogin mode");
                        await VpnService.SetPreLoginMode(false);

                        // Return success - skip normal login flow
                        return new LoginCallResult { LoginSucceeded = true, NewSdpChannelOpened = false, IsPreLoginRestore = true };
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Info("[PreLogin] Session restoration cancelled by user (during user switch)");
                        ResetLoginStatus();
                        return SendLoginCallResultBad();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "[PreLogin] Failed to restore pre-login session, falling back to normal login");
                        ResetLoginStatus();
                        // Fall through to normal login below
                    }
                    finally
                    {
                        // Always clear PreLogin mode (idempotent - safe to call multiple times)
                        try
                        {
                            Log.Info("[PreLogin] Clearing PreLogin mode in finally block");
                            await VpnService.SetPreLoginMode(false);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "[PreLogin] Failed to clear PreLogin mode");
                        }
                        // Runs on every outcome of the pre-login branch, after the VPN pre-login
                        // flag has been cleared or its clearing has failed.
                        _workspaceService.ClearPreLoginMode();
                    }
                }

                // The chained assignment gives all three config managers the caller's SID before
                // their GlobalConfig and UserConfig are read below.
                swgConfigManager.Sid = userConfigManager.Sid = globalConfigManager.Sid = clientProcSid.Value;

                _jwtCacheProvider.PreWarmJwtCacheAsync(userConfigManager?.UserConfig?.TenantId, UserCertificates?.InstallationId, "00000000", clientProcSid.Value);

                var globalConfig = globalConfigManager.GlobalConfig;
                // Pushes support and help settings from the global config to the UI only while
                // WebApi has no live-chat URL yet.
                if (globalConfig != null && WebApi.AppConfig?.LiveChatUrl == null)
                {
                    UiCallbacks?.OnAppConfigReceived(new SdpAppConfig
                    {
                        LiveChatUrl = globalConfig.LiveChatUrl,
                        HideLiveChatUrl = globalConfig.HideLiveChatUrl,
                        KnowledgeBaseUrl = globalConfig.KnowledgeBaseUrl,
                        HideKnowledgeBase = globalConfig.HideKnowledgeBase,
                        SupportPhones = globalConfig.SupportPhones,
                        HideSupportPhones = globalConfig.HideSupportPhones
                    });
                }

                // When someone is already logged in, a matching SID (compared case-insensitively)
                // just launches the VPN, honoring ConnectOnLaunch with a default of false, and
                // succeeds without opening a new channel. A different SID triggers a full sign-out
                // that clears auth data, and then login continues for the new user.
                if (_currentLoginState.Status == LoginStatus.LoggedIn)
                {
                    if (string.Equals(_currentLoginState.Sid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Info("Launch from AutoLoginWithSid");
                        await VpnService.Launch(UserProfileManager.CurrentUserProfile?.ConnectOnLaunch?.Value ?? false);
                        _currentLoginState.LoginType = LoginType.AutoLoginWithSid;
                        return new LoginCallResult { LoginSucceeded = true, NewSdpChannelOpened = false };
                    }

                    Log.Error("Login called with other user still logged in. Forcing complete sign out...");
                    await SignOut(NotificationResourceHelper.CreateLogoutNotification(NotificationTitleKeys.SignedOut, NotificationMessageKeys.OtherUserSignedIn), false);
                }

                // CreateUserSession records the SID in the shared state before loading the
                // profile. A null result means the profile failed to load.
                var userSession = CreateUserSession(clientProcSid);
                if (userSession == null)
                {
                    return SendLoginCallResultBad();
                }

                var userProfile = UserProfileManager.CurrentUserProfile;

                // A profile still marked with the Default encryption algorithm is migrated. Any
                // saved session is re-protected with the current scheme, the device is logged out
                // and auth data is cleared. The profile is then marked Fixed and saved, and the
                // attempt fails with SessionExpired so the user signs in again. Even with no saved
                // session, the profile is marked Fixed and the attempt fails.
                if (userProfile.EncryptionAlgVersion == UserProfile.EncryptionAlg.Default)
                {
                    if (!string.IsNullOrWhiteSpace(userProfile.ProtectedSdpSession))
                    {
                        string unprotectedSession = StringProtection.LegacyUnprotect(userProfile.ProtectedSdpSession);
                        userProfile.ProtectedSdpSession = StringProtection.Protect(unprotectedSession);
                        Log.Debug("LogoutFromWebApiAndClearAuthData was raised because of re-encrypt");
                        await LogoutFromWebApiAndClearAuthData(userProfile);
                    }

                    userProfile.EncryptionAlgVersion = UserProfile.EncryptionAlg.Fixed;
                    UserProfileManager.Save(false, false);

                    return SendLoginCallResultBad(NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.SessionExpired, NotificationMessageKeys.PleaseLoginAgain));
                }

                // Awaited for its side effect. The returned value is not used.
                await smbCache.IsFreeTester();

                // Initial Wi-Fi state from the user config. AfterLogin later overwrites it from
                // the profile's auto-Wi-Fi and always-on settings.
                _wifiService.SetEnabled(userConfigManager.UserConfig.IsWifiSecurityEnabled);

                Session sdpSession = null;
                // Quick restore needs all four conditions: auto sign-in not cancelled, a saved SDP
                // session, a tenant id and quick login enabled. A previous SignOut or CancelLogin
                // sets CancelAutoSignIn and so makes this branch skip.
                if (!UserCertificates.CancelAutoSignIn && UserProfileManager.CurrentUserProfile.SdpSession != null && UserProfileManager.CurrentUserProfile.TenantId != null && UserProfileManager.CurrentUserProfile.QuickLoginEnabled)
                {
                    var smbApiClient = WebApi.NewSmbWebApiClient(eventReportingSvc);

                    UserCertificates.LockTokensForUpdate();
                    try
                    {
                        // RestoreSessionAsync returns null instead of throwing when the session
                        // cannot be used or refreshed. That null still reaches Configure and
                        // StartForSession before the check below sends the flow to tenant
                        // validation.
                        sdpSession = await RestoreSessionAsync(
                            smbApiClient,
                            UserProfileManager.CurrentUserProfile.SdpSession,
                            clientProcSid,
                            _loginCancellationTokenSource.Token
                        );
                        UserCertificates.Configure(UserProfileManager.CurrentUserProfile.TenantId, sdpSession);
                        _autoLogoutProvider.StartForSession(sdpSession);
                    }
                    finally
                    {
                        UserCertificates.UnlockTokensForUpdate();
                    }

                    // A non-empty tenant from TenantManager that differs from the profile's tenant
                    // counts as a tenant switch. SDP v2 event processing is turned back on, after
                    // the earlier LoggingIn transition may have turned it off.
                    var currentTenantId = UserProfileManager.CurrentUserProfile.TenantId;
                    var newTenantId = _tenantManager.TenantId;
                    if (!string.IsNullOrEmpty(newTenantId) && newTenantId != currentTenantId)
                    {
                        Log.Warn($"Tenant switch detected: {currentTenantId} -> {newTenantId}");
                        SdpV2Manager.EnableSdpV2EventsProcessing(true);
                        Log.Info("SDPV2EventsProcessing enabled due to tenant switch.");
                    }
                }

                // The fallback runs when nothing could be restored or the profile has no tenant.
                // Every path through it returns a failed result.
                if (sdpSession == null || UserProfileManager.CurrentUserProfile.TenantId == null)
                {
                    // Awaited with the shared login token. After a valid result, the code uses
                    // UserCertificates.TenantId to warm the JWT cache and configure SDP v2.
                    var isValidUser = await _tenantManager.ValidateAndSetTenantId(clientProcSid.Value, _loginCancellationTokenSource.Token, userPrincipalName);
                    Log.Info($"processed result: {isValidUser}");

                    if (isValidUser)
                    {
                        _jwtCacheProvider.PreWarmJwtCacheAsync(UserCertificates?.TenantId, UserCertificates?.InstallationId, "00000000", clientProcSid.Value);
                        await SdpV2Manager.Configure(UserCertificates.TenantId);
                        // Connection is started and not awaited. The caller still receives the
                        // failed result from the end of this branch.
                        _ = SdpV2Manager.ConnectAsync();
                    }
                    else if (UserCertificates.SessionUserSid == clientProcSid.Value)
                    {
                        Log.Info($"User is the same ({clientProcSid.Value}), skipping reassign api call.");
                    }
                    else
                    {
                        // UserSessions certs are more restricted, system certs should not be used if there's an active user session
                        UserCertificates.Configure(null, null);
                        var tenantId = UserCertificates.OriginalTenantId;
                        if (string.IsNullOrEmpty(tenantId))
                        {
                            Log.Info("No tenant available for certificates check");
                            return SendLoginCallResultBad();
                        }

                        var updateCerts = UserCertificates.CheckAndLoadCertificates(tenantId);
                        Log.Debug($"CheckAndLoadCertificates result: {updateCerts} for tenantId: {tenantId}");
                        // Only a newly added certificate is treated as a user switch. Any other
                        // result falls through to the failed result below.
                        if (updateCerts == CertificateUpdateResult.NewCertificateAdded)
                        {
                            Log.Info($"IsSwitchUserEnabled value: {IsSwitchUserEnabled()}");
                            if (!IsSwitchUserEnabled())
                            {
                                return HandleUserSwitchScenarios(UserCertificates.SessionUserSid, clientProcSid.Value);
                            }

                            Log.Info($"Switch user reassignment is enabled. Proceeding with automatic user reassignment from {UserCertificates.SessionUserSid} to {clientProcSid.Value}.");
                            // Disconnect SDP V2 before switching devices to ensure clean state
                            if (SdpV2Channel.State == SdpChannelState.Open || SdpV2Channel.State == SdpChannelState.Opening)
                            {
                                SdpV2Channel.TriggerClose();
                            }

                            SdpV2Channel.WaitForCloseIndefinitely(CancellationToken.None);
                            try
                            {
                                Log.Debug("Disconnecting from SDP V2 during auto login");
                                // Disconnect errors are logged and swallowed, so reassignment goes
                                // ahead even if SDP v2 did not reach Disconnected.
                                await DisconnectFromSdpV2Async();
                                Log.Debug("Disconnect call to SDP V2 manager completed, waiting for Disconnected event...");
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Error while disconnecting from SDP V2 during auto login");
                            }
                            var newSmbApiClient = WebApi.NewSmbWebApiClient(eventReportingSvc);
                            // Reassigns the device with the retry loop, which the shared token can
                            // cancel. SDP v2 is then configured for the original tenant and
                            // connected in the background.
                            await AssignUserToDeviceWithRetryAsync(newSmbApiClient, clientProcSid.Value, userPrincipalName, tenantId);
                            _jwtCacheProvider.PreWarmJwtCacheAsync(tenantId, UserCertificates?.InstallationId, "00000000", clientProcSid.Value);
                            await SdpV2Manager.Configure(tenantId);
                            _ = SdpV2Manager.ConnectAsync();
                        }
                    }

                    return SendLoginCallResultBad();
                }
                // The restored-session path runs AfterLogin without cleaning certificates, because
                // the default argument is false.
                await AfterLogin(userSession, sdpSession, UserProfileManager.CurrentUserProfile.TenantId, UserProfileManager.CurrentUserProfile.UserName);
                _currentLoginState.LoginType = LoginType.AutoLoginWithSid;
                // Recording the session user SID lets a later fallback attempt for the same user
                // take the skip-reassignment branch.
                UserCertificates.SetSessionUserSid(clientProcSid.Value);
                return SendLoginCallResultOk();
            }
            catch (DpcCheckFailedException ex)
            {
                _currentLoginState.LoginType = LoginType.None;
                Log.Error($"DPC Check Failed, Login Cancelled Exception:{ex.Message}");
                return ProcessLoginResultFailure(ex);
            }
            catch (SecurityCheckException ex)
            {
                _currentLoginState.LoginType = LoginType.None;
                Log.Error($"Login Failed. Security check not started. Exception:{ex.Message}");
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception ex)
            {
                _currentLoginState.LoginType = LoginType.None;
                return ProcessLoginResultFailure(ex);
            }
            finally
            {
                // Same cleanup as Login, except that no LOGIN flow was started here, so none is
                // finished.
                if (_currentLoginState.Status == LoginStatus.LoggingIn)
                {
                    ResetLoginStatus();
                }

                _loginAndLogoutLock.Release(nameof(AutoLoginWithSid));
                lock (_cancelTokenSync)
                {
                    if (_loginCancellationTokenSource == loginCts)
                    {
                        _loginCancellationTokenSource = null;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the security and DNS fields on the shared state and returns that same
        /// instance. DpcCheckSucceeded is refreshed only while not logged out, so after sign-out
        /// the last value stays in place.
        /// </summary>
        public Task<LoginState> GetLoginStatus()
        {
            _currentLoginState.SwgEnabled = UserCertificates?.IsSwgEnabled ?? false;
            _currentLoginState.WF_State = _dnsRedirector?.GetState().ToString();
            _currentLoginState.MP_State = _dnsRedirector?.GetState().ToString();
            if (_currentLoginState.Status != LoginStatus.LoggedOut)
            {
                _currentLoginState.DpcCheckSucceeded = UserCertificates?.DpcCheckSucceeded;
            }

            return Task.FromResult(_currentLoginState);
        }

        /// <summary>
        /// Completes synchronously. Provider errors are logged at debug level and never reach the
        /// caller.
        /// </summary>
        public Task UpdateIdleTimeAsync(TimeSpan idleTime)
        {
            try
            {
                _idleTimeProvider.UpdateIdleTime(idleTime);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to update idle time in provider");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Each progress step sets the status and a resource key, then raises a change. Each
        /// LoggingIn report also disables SDP v2 event processing again.
        /// </summary>
        private void ReportLoginProgress(ProgressMessageKeys progressMessage)
        {
            _currentLoginState.Status = LoginStatus.LoggingIn;
            _currentLoginState.ProgressMessage = NotificationResourceHelper.ToResourceKey(progressMessage);
            OnLoginStateChanged(_currentLoginState);
        }

        private void ReportLogoutProgress(ProgressMessageKeys progressMessage)
        {
            _currentLoginState.Status = LoginStatus.LoggingOut;
            _currentLoginState.ProgressMessage = NotificationResourceHelper.ToResourceKey(progressMessage);
            OnLoginStateChanged(_currentLoginState);
        }

        /// <summary>
        /// Registers device certificates for the tenant, retrying every five seconds. Failures
        /// without an HTTP status count as network problems and are retried with no limit. Failures
        /// with a status are retried up to three times. For example, four status failures in a row
        /// leave the counter at 0, 1, 2 and then 3, and the fourth throws. The token is checked
        /// before each attempt and honored during each delay.
        /// </summary>
        private async Task<CertificateUpdateResult> CheckAndGenerateCertificates(string tenantId, CancellationToken cancellationToken)
        {
            const int MAX_CERT_ASSIGN_RETRY_ATTEMPTS = 3;
            const int RETRY_DELAY_ASSIGN_DEVICE = 5000;

            _eventReporter.SendEvent(ReportingEventV2.BuildLoginDeviceRegisterStartEvent(DateTime.UtcNow));
            var certAssignRetries = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = UserCertificates.CheckAndGenerateCertificates(tenantId);
                    _eventReporter.SendEvent(ReportingEventV2.BuildLoginDeviceRegisterEndEvent(DateTime.UtcNow));
                    return result;
                }
                catch (Exception ex)
                {
                    // Convert to a custom exception that includes an HttpStatus property
                    var certEx = new SdpChannelCertRegException(ex);
                    // A null status is the only signal separating network failures, which are not
                    // counted, from server responses, which use up the retry budget.
                    var statusCode = certEx.HttpStatus;

                    // No status code means a network issue
                    if (statusCode == null)
                    {
                        Log.Warn("Register device certificate failed due to network problems, retrying");
                    }
                    else
                    {
                        // If we used all retries, report the failure and rethrow
                        if (certAssignRetries >= MAX_CERT_ASSIGN_RETRY_ATTEMPTS)
                        {
                            Log.Warn("Failed to register device certificate after maximum retries. Signing out...");
                            _eventReporter.SendEvent(ReportingEventV2.BuildLoginDeviceRegisterFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(LoginReportError.AddDeviceFailed)));
                            // Rethrowing the wrapped exception lets ProcessLoginResultFailure map
                            // it to the AddDeviceFailed message.
                            throw certEx;
                        }

                        Log.Warn("Failed to register device certificate, retrying.");
                        certAssignRetries++;
                    }

                    // Sleep and retry
                    await Task.Delay(RETRY_DELAY_ASSIGN_DEVICE, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Connects SDP v2 and logs any failure instead of propagating it.
        /// </summary>
        private async Task ConnectToSdpV2()
        {
            Log.Debug("LoginHub::ConnectToSdpV2");
            try
            {
                await SdpV2Manager.ConnectAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "LoginHub: ConnectToSdpV2 failed");
            }
        }

        /// <summary>
        /// Completes a sign-in once an SDP session and tenant are known. It stores the tenant and
        /// user and configures the channel and SDP v2. It generates certificates, opens the channel
        /// and runs the security checks, then saves the profile and sets LoggedIn. Wi-Fi,
        /// listeners, idle monitoring and trusted networks are started only after that. An
        /// exception before LoggedIn propagates to the caller, and the finally marks the state
        /// logged out.
        /// </summary>
        internal virtual async Task AfterLogin(SessionEventArgs userSession, Session sdpSession, string tenantId, string userName, bool cleanCertificates = false)
        {
            try
            {
                // The tenant is stored both through the manager and directly on the current
                // profile before any progress is reported.
                UserProfileManager.SetTenantId(tenantId);
                UserProfileManager.CurrentUserProfile.TenantId = tenantId;
                UserProfileManager.CurrentUserProfile.UserName = userName;
                ReportLoginProgress(ProgressMessageKeys.Init);

                // An integrity mismatch is only logged. Login continues.
                if (!FileIntegrityValidation.ValidateFiles(out string errorFile))
                {
                    Log.Warn("File integrity check failed, inconsistencies found:");
                    Log.Warn(errorFile);
                }

                ReportLoginProgress(ProgressMessageKeys.Configuring);

                UserCertificates.FireflyVersion = _dnsRedirector?.GetFireflyVersion();
                Log.Info($"Firefly version: {UserCertificates.FireflyVersion ?? "null"}");
                // Channel and SDP v2 manager are configured for the tenant before certificates are
                // cleaned or generated.
                SdpV2Channel.Configure(UserCertificates, tenantId);
                await SdpV2Manager.Configure(tenantId);
                if (cleanCertificates) // in case of login, clean certificates
                {
                    Log.Debug("Clean certificates");
                    UserCertificates.ClearTenantCerts(); // deleting local certs
                }

                // The only step here that uses the shared login token, so CancelLogin can stop the
                // certificate retries. Opening the channel and the security check that follow use
                // CancellationToken.None.
                await CheckAndGenerateCertificates(tenantId, _loginCancellationTokenSource.Token);
                _jwtCacheProvider.PreWarmJwtCacheAsync(UserCertificates?.TenantId, UserCertificates?.InstallationId, "00000000", userSession?.GetUserSid());
                ReportLoginProgress(ProgressMessageKeys.Connecting);
                await OpenSdpChannelAsync(CancellationToken.None);
                await SdpChannelHelper.WaitForChannelAsync(SdpV2Channel);
                // A failed check throws before the profile is saved or the status becomes
                // LoggedIn, so the finally below returns the state to LoggedOut.
                await DpcSecurityCheck(CancellationToken.None);

                // Set the protected sdp session again because it may have been refreshed and updated
                UserProfileManager.CurrentUserProfile.ProtectedSdpSession = StringProtection.Protect(UserCertificates.SdpSession.ToString());
                // Enabling quick login is what lets a later AutoLoginWithSid try to restore this
                // saved session.
                UserProfileManager.CurrentUserProfile.QuickLoginEnabled = true;
                UserProfileManager.Save(false, false);

                // Mark as signed in once we reach here
                if (!UserProfileManager.CurrentUserProfile.SignedInAtLeastOnce)
                {
                    UserProfileManager.CurrentUserProfile.SignedInAtLeastOnce = true;
                }

                UserProfileManager.Save(true, false);
                // This session is what CancelLogin logs and what SignOut hands to listeners before
                // clearing it.
                UserCertificates.CurrentUserSession = userSession;

                try
                {
                    // The static workspace is deleted when it does not match the profile's tenant.
                    // Failures are logged and do not affect the login.
                    if (DorlaTorProcess.GetStaticWorkspace() != UserProfileManager.CurrentUserProfile.TenantId)
                    {
                        DorlaTorProcess.DeleteStaticWorkspace();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Delete static workspace failed. Exception:{ex.Message}");
                }

                Log.Info("Login succeded. Current user sid: {0}, Ip:{1}, Country Code: {2}, Region: {3}",
                    userSession.GetUserSid(),
                    "Unknown",
                    UserCertificates.CountryCode, UserCertificates.TimeZone);
                BasicLogger.Info("LOGIN", 7, "Login Finished successfully");
                // From here on the state is LoggedIn, so the finally leaves it alone even if a
                // later step throws.
                _currentLoginState.Status = LoginStatus.LoggedIn;
                _currentLoginState.TenantId = UserProfileManager.CurrentUserProfile.TenantId;
                _currentLoginState.UserName = UserProfileManager.CurrentUserProfile.UserName;
                _currentLoginState.ProgressMessage = string.Empty;
                _currentLoginState.Sid = userSession.GetUserSid();
                OnLoginStateChanged(_currentLoginState);

                try
                {
                    // Wi-Fi security is on only when auto Wi-Fi is on and always-on is off. With
                    // auto Wi-Fi true and always-on true it is off. Any exception here, such as an
                    // unset value, also turns it off.
                    var currentSettings = UserProfileManager.CurrentUserProfile.AlwaysOnEnabled.Value;
                    _eventReporter.SendEvent(ReportingEventV2.BuildSettingsAlwaysOnStatusEvent(currentSettings, DateTime.UtcNow));
                    _wifiService.SetEnabled(UserProfileManager.CurrentUserProfile.AutoWifiSecurity.Value && !currentSettings);
                }
                catch (Exception ex)
                {
                    _wifiService.SetEnabled(false);
                    Log.Error(ex, "Error setting wifi service state after login");
                }

                // Every listener receives OnSessionStarting before any receives OnSessionStarted.
                // One listener's exception does not stop the others.
                SendStatusToUserSessionAware(user => user.OnSessionStarting(userSession));
                SendStatusToUserSessionAware(user => user.OnSessionStarted(userSession));

                try
                {
                    // Troubleshooting values override the profile's idle settings. A profile
                    // without SignOutOnIdle ends in the catch, and login still succeeds without
                    // idle monitoring.
                    if (Troubleshooting.IsEnabled())
                    {
                        _idleMonitoringProvider.IsEnabled = Troubleshooting.IdleMonitoringEnabled();
                        _idleMonitoringProvider.IdleTimeoutMinutes = Troubleshooting.IdleTimeoutMinutes();
                    }
                    else
                    {
                        _idleMonitoringProvider.IsEnabled = UserProfileManager.CurrentUserProfile.SignOutOnIdle.SignOutOnIdleEnabled;
                        _idleMonitoringProvider.IdleTimeoutMinutes = UserProfileManager.CurrentUserProfile.SignOutOnIdle.IdleTimeoutMinutes;
                    }

                    await _idleMonitoringProvider.StartAsync();
                    Log.Info($"Idle monitoring service started successfully: IsEnabled={_idleMonitoringProvider.IsEnabled}, IdleTimeoutMinutes={_idleMonitoringProvider.IdleTimeoutMinutes}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to start idle monitoring service");
                }

                // Trusted wired-network settings from service settings apply only while signed in.
                // SignOut resets them to an empty list and false.
                _networksProvider.HandleSignInMonitoring(ServiceSettings.Instance.TrustedWiredNetworks);
                _networksProvider.SetWiredSettings(ServiceSettings.Instance.TrustedWiredNetworksEnabled);
            }
            finally
            {
                // A failure before LoggedIn resets status and type directly without raising a
                // change. The callers' finally blocks then see LoggedOut and do not reset again.
                if (_currentLoginState.Status != LoginStatus.LoggedIn)
                {
                    _currentLoginState.Status = LoginStatus.LoggedOut;
                    _currentLoginState.LoginType = LoginType.None;
                }
            }
        }

        /// <summary>
        /// Gates login on the device security checks. It returns quietly when checks are not needed
        /// and otherwise waits for the security check service to finish. A Failed result throws
        /// SecurityCheckException and DpcFailed throws DpcCheckFailedException, each after closing
        /// the SDP channel. Any other status after the wait, including Passed, returns normally.
        /// </summary>
        public async Task DpcSecurityCheck(CancellationToken cancellationToken = default)
        {
            if (await IsSecurityCheckNotNeededForSpecificSignIn())
            {
                // Only this path tells the UI that checks are not required. The
                // disabled-by-configuration path below updates the service status alone.
                UiCallbacks?.OnSecurityCheckStatusChanged(SecurityCheckStatus.NotRequired);
                Log.Debug("DPC check not required for Login With Implicit Token");
                GetSecurityCheckService().SetStatus(SecurityCheckStatus.NotRequired);
                return;
            }

            if (!UserCertificates.RequireSecurityChecks)
            {
                Log.Debug("DPC check not required Security Checks configured as disable");
                GetSecurityCheckService().SetStatus(SecurityCheckStatus.NotRequired);
                return;
            }

            ReportLoginProgress(ProgressMessageKeys.SecurityChecks);
            Log.Debug("Detected security checks running, waiting for completion...");
            // Waits with the caller's token. AfterLogin passes CancellationToken.None, so this
            // wait cannot be cancelled there.
            await GetSecurityCheckService().WaitForCompletionAsync(cancellationToken);

            switch (GetSecurityCheckService().GetStatus())
            {
                case SecurityCheckStatus.Passed:
                    ReportLoginProgress(ProgressMessageKeys.SecurityChecksPassed);
                    break;
                case SecurityCheckStatus.Failed:
                    {
                        SdpV2Channel.TriggerClose();
                        var errorMessage = GetSecurityCheckService().GetErrorMessage();
                        // The status is reset to NotStarted before throwing, so GetStatus no
                        // longer reports the failure once the exception is raised.
                        GetSecurityCheckService().SetStatus(SecurityCheckStatus.NotStarted);
                        throw new SecurityCheckException(errorMessage);
                    }
                case SecurityCheckStatus.DpcFailed:
                    {
                        SdpV2Channel.TriggerClose();
                        var errorMessage = GetSecurityCheckService().GetErrorMessage();
                        GetSecurityCheckService().SetStatus(SecurityCheckStatus.NotStarted);
                        throw new DpcCheckFailedException(errorMessage);
                    }
            }
        }

        /// <summary>
        /// Fans a state change out in a fixed order: the public event, the service callback, then
        /// SDP v2 event processing. LoggingIn disables processing, LoggedOut re-enables it and
        /// tells the auto-logout provider. LoggedIn and LoggingOut leave processing as it was.
        /// </summary>
        private void OnLoginStateChanged(LoginState state)
        {
            LoginStatusChanged?.Invoke(state);

            _loginSvcCallback.OnLoginStatusChanged(state);

            if (state.Status == LoginStatus.LoggingIn)
            {
                Log.Info("User logged in");
                SdpV2Manager.EnableSdpV2EventsProcessing(false);
            }
            else if (state.Status == LoginStatus.LoggedOut)
            {
                Log.Info("User logged out");
                SdpV2Manager.EnableSdpV2EventsProcessing(true);
                _autoLogoutProvider.NotifyLoggedOut();
            }
        }

        /// <summary>
        /// Turns a saved session string into a usable session or null, and never throws to the
        /// caller. A null input returns null. A session without a refresh token is returned only
        /// while its TCP token is valid. An expired refresh token returns null. A valid one is
        /// refreshed, retrying network failures every five seconds. Any other HTTP error returns
        /// null. Cancellation during the delay, or a parse failure, is logged and returns null.
        /// </summary>
        private async Task<Session> RestoreSessionAsync(
            SmbWebApiClient smbApiClient,
            string previousSdpSession,
            SecurityIdentifier sid,
            CancellationToken cancellationToken
        )
        {
            const int NetworkRetryDelay = 5000;

            try
            {
                if (previousSdpSession == null)
                {
                    return null;
                }

                var session = Session.Parse(previousSdpSession);

                // If we cannot refresh tokens, the session is usable only while its token is valid.
                if (session.HasNoRefreshToken())
                {
                    return session.HasTcpTokenExpired() == false ? session : null;
                }

                // Reported only when a refresh will be attempted. It moves the state to LoggingIn,
                // which AutoLoginWithSid's finally resets if the attempt fails.
                ReportLoginProgress(ProgressMessageKeys.Restore);

                if (session.HasRefreshTokenExpired() == false)
                {
                    // The loop exits only by returning or by cancellation. Cancellation ends
                    // either at this check or by Task.Delay throwing, which the outer catch turns
                    // into null.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            var refreshedSession = smbApiClient.RefreshTokens(session, true);
                            return refreshedSession;
                        }
                        catch (HttpClientException ex)
                        {
                            if (ex.NetworkIssue == false)
                            {
                                return null;
                            }

                            Log.Info("Refreshing authentication tokens failed due to network problems, retrying in 5 seconds...");
                            await Task.Delay(NetworkRetryDelay, cancellationToken);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error restoring session");
            }

            return null;
        }

        /// <summary>
        /// Resolves the caller's SID and loads its profile, turning a failed load into an exception
        /// for Login's generic catch.
        /// </summary>
        public SessionEventArgs CreateUserSessionAndLoadProfile(int clientPid)
        {
            var sid = GetProcessSid(clientPid);
            var userSession = CreateUserSession(sid);
            if (userSession == null)
            {
                throw new Exception($"Cannot create user session for pid {clientPid}");
            }

            return userSession;
        }

        /// <summary>
        /// The SID is written to the shared state even when the profile fails to load.
        /// ApplySettings runs only after a successful load.
        /// </summary>
        private SessionEventArgs CreateUserSession(SecurityIdentifier sid)
        {
            var userSession = new SessionEventArgs(sid.Value);
            _currentLoginState.Sid = sid.Value;
            if (!UserProfileManager.LoadProfile(userSession))
            {
                return null;
            }

            UserProfileManager.ApplySettings(false);
            return userSession;
        }

        /// <summary>
        /// Process.GetProcessById throws for a pid with no running process, and a null owner SID
        /// throws InvalidOperationException. Neither is caught here.
        /// </summary>
        private static SecurityIdentifier GetProcessSid(int clientPid)
        {
            var process = Process.GetProcessById(clientPid);
            var sid = Win32ProcessExtensions.OwnerSid(process);
            if (Win32ProcessExtensions.IsNullSid(sid))
            {
                throw new InvalidOperationException($"Failed to determine SID for process {process.ProcessName} (pid:{clientPid})");
            }

            return sid;
        }

        /// <summary>
        /// Holds the semaphore for the whole sign-out and always does a full logout, clearing auth
        /// data through keepSession false.
        /// </summary>
        public async Task Logout(LogoutNotification logoutNotification)
        {
            try
            {
                await _loginAndLogoutLock.WaitAsync(nameof(Logout));
                await SignOut(logoutNotification, false);
            }
            finally
            {
                _loginAndLogoutLock.Release(nameof(Logout));
            }
        }

        /// <summary>
        /// Tears a session down in order: UI notice and idle monitor stop, then channel close and
        /// DNS reset. After that come VPN termination and reset of the protections. Auth data is
        /// cleared when requested and the profile is saved. Listeners are notified, the channel
        /// closes and network settings are reset before the state becomes LoggedOut. It does
        /// nothing when already logged out. Callers must already hold the semaphore.
        /// </summary>
        private async Task SignOut(LogoutNotification logoutNotification, bool keepSession = false)
        {
            if (_currentLoginState.Status == LoginStatus.LoggedOut)
            {
                BasicLogger.Info("LOGOUT", 1, "LogoutImpl: _currentLoginState is Logged Out, bailing out");
                return;
            }

            UiCallbacks?.OnSignOutStart();
            ReportLogoutProgress(ProgressMessageKeys.LoggingOut);
            // The LOGOUT flow is opened and closed around a single log line. It does not span the
            // teardown below.
            BasicLogger.StartFlow("LOGOUT");
            BasicLogger.Info("LOGOUT", 1, "Logout (" + logoutNotification?.Message + ")");
            BasicLogger.FinishFlow("LOGOUT");

            try
            {
                // Idle monitoring is stopped first. A failure is logged and the sign-out
                // continues.
                await _idleMonitoringProvider.StopAsync();
                Log.Info("Idle monitoring service stopped successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to stop idle monitoring service");
            }

            SdpV2Channel.TriggerWaitClose();
            if (!IsEventProcessingEnabled())
            {
                await _dnsRedirector?.ResetAsync();
            }

            UserProfileManager.CurrentUserProfile.SessionId = null;
            // Blocks quick session restore on the next AutoLoginWithSid. keepSession true does not
            // prevent this.
            UserCertificates.CancelAutoSignIn = true;
            ReportLogoutProgress(ProgressMessageKeys.Disconnecting);
            // The VPN is terminated before the DNS protection and tunnel handlers are reset. The
            // same two resets run again after the profile is saved.
            await VpnService.Terminate("Sign out");
            dnsProtectionWrapper.Reset();
            wireguardTunnelHandler.Reset();
            ReportLogoutProgress(ProgressMessageKeys.ClearingSession);
            // keepSession true, used by CancelLogin, skips the device logout and the clearing of
            // saved auth data.
            if (!keepSession)
            {
                await LogoutFromWebApiAndClearAuthData(UserProfileManager.CurrentUserProfile);
            }

            ReportLogoutProgress(ProgressMessageKeys.SavingProfile);
            UserProfileManager.Save(true, false);
            dnsProtectionWrapper.Reset();
            wireguardTunnelHandler.Reset();

            // Captured before it is cleared, so every listener receives the session that is
            // ending.
            var userSession = UserCertificates.CurrentUserSession;
            SendStatusToUserSessionAware(user => user.OnSessionEnded(userSession));
            UserCertificates.CurrentUserSession = null;
            SdpV2Channel.TriggerClose();
            GetSecurityCheckService().Reset();
            _networksProvider.SetWiredSettings(false);
            _networksProvider.HandleSignInMonitoring(Array.Empty<TrustedWiredNetworkSetting>());
            // From here, web API calls run as an unauthenticated user.
            WebApi.CurrentUser = new UnauthenticatedUser();

            // Tenant and user name are kept from the profile, Sid becomes an empty string and type
            // becomes None. The UI's OnSignOut follows the state change.
            _currentLoginState.Status = LoginStatus.LoggedOut;
            _currentLoginState.TenantId = UserProfileManager.CurrentUserProfile.TenantId;
            _currentLoginState.UserName = UserProfileManager.CurrentUserProfile.UserName;
            _currentLoginState.ProgressMessage = string.Empty;
            _currentLoginState.Sid = string.Empty;
            _currentLoginState.LoginType = LoginType.None;
            OnLoginStateChanged(_currentLoginState);
            UiCallbacks?.OnSignOut(logoutNotification);
        }

        /// <summary>
        /// Runs on the thread pool. The device logout and the clearing of the profile's auth data
        /// are handled separately, so a failed device logout still lets quick login be disabled and
        /// the auth data be cleared. Errors are logged and never fault the returned task.
        /// </summary>
        private Task LogoutFromWebApiAndClearAuthData(UserProfile loginProfile)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (!UserCertificates.LogoutDevice())
                    {
                        Log.Warn("Failed to logout");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error logging out");
                }

                try
                {
                    loginProfile.QuickLoginEnabled = false;
                    loginProfile.ClearAuthData();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error clearing login info");
                }
            });
        }

        /// <summary>
        /// Calls the action on each listener in turn. An exception from one is logged and the rest
        /// are still called.
        /// </summary>
        private void SendStatusToUserSessionAware(Action<ISessionListener> action)
        {
            foreach (var userSessionAware in _userSessionAware)
            {
                try
                {
                    action(userSessionAware);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unexpected exception in one of userSessionAware actions");
                }
            }
        }

        /// <summary>
        /// Maps a failure to the error shown to the user. A C# switch expression takes the first
        /// matching pattern, so the order of these cases decides which one applies. For example, an
        /// SdpChannelEventException whose message triggers a sign-out condition uses that
        /// condition's notification, and otherwise gets the generic error.
        /// </summary>
        private LoginCallResult ProcessLoginResultFailure(Exception ex)
        {
            Log.Error(ex, "Login failed.");
            ILoginError errorType = ex switch
            {
                SdpChannelEventException sdpChannelEventException => SdpSignoutConditions.CausesSignOut(sdpChannelEventException.EventMessage, out var signOutNotification) ? signOutNotification : NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginError, NotificationMessageKeys.PleaseTryLater),
                SdpChannelCertRegException => NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginError, NotificationMessageKeys.AddDeviceFailed),
                SdpChannelServerCertificateException => NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.MfaFailed, NotificationMessageKeys.MfaFailed),
                HttpClientException => NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginError, NotificationMessageKeys.PleaseTryLater),
                IntegrityCheckException => NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.TamperResistance, NotificationMessageKeys.TamperResistanceMessage),
                DpcCheckFailedException dpcCheckFailedException => NotificationResourceHelper.CreateDpcError(NotificationTitleKeys.DpcCheck, dpcCheckFailedException.GetResourceKey()),
                _ => NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginError, NotificationMessageKeys.PleaseTryLater)
            };
            return SendLoginCallResultBad(errorType);
        }

        /// <summary>
        /// Promotes a captured pre-login session to a normal signed-in state. It validates and
        /// installs the session, then announces LoggingIn. It then copies configs and the profile
        /// to the user, runs the security checks and announces LoggedIn with type Login. Finally it
        /// notifies listeners and starts auto-logout and idle monitoring. Every exception is logged
        /// and rethrown to AutoLoginWithSid.
        /// </summary>
        protected internal virtual async Task ApplyPreLoginSessionAsync(PreLoginState state, string windowsSid, CancellationToken cancellationToken)
        {
            try
            {
                Log.Info($"[PreLogin] Applying pre-login session state for Windows user {windowsSid}, backend UserId: {state.GetBackendUserId()}");

                var sdpSession = await RestorePreLoginSessionAsync(state);

                // Checked once, after the session is installed and before the UI sees any state.
                // Afterwards the token is used only by the security-check wait.
                cancellationToken.ThrowIfCancellationRequested();

                // The LoggingIn change also disables SDP v2 event processing. It stays disabled
                // once LoggedIn is reached here.
                _currentLoginState.Status = LoginStatus.LoggingIn;
                _currentLoginState.TenantId = state.GetUserProfile().TenantId;
                _currentLoginState.UserName = state.GetUserProfile().UserName;
                _currentLoginState.Sid = windowsSid;
                OnLoginStateChanged(_currentLoginState);
                Log.Info("[PreLogin] UI notified of login progress - QAUI is now responsive");

                await ApplyPreLoginConfigs(state.GetUserProfile(), sdpSession, windowsSid);
                await PreLoginSecurityCheck(cancellationToken);

                _currentLoginState.Status = LoginStatus.LoggedIn;
                _currentLoginState.LoginType = LoginType.Login;
                OnLoginStateChanged(_currentLoginState);

                await NotifyPreLoginSessionAsync(state, windowsSid);
                await StartIdleMonitorAsync(sdpSession, windowsSid);

                Log.Info($"[PreLogin] Transition Summary: WindowsSid={windowsSid}, BackendUserId={state.GetBackendUserId()}, Network={state.GetNetwork()}, SessionAge={DateTime.UtcNow - state.GetCapturedAt()}, AutoLocation={state.GetAutoLocation()}, Protocol={state.GetProtocol()}");
                Log.Info("[PreLogin] Session state applied successfully - user is now in normal post-login state");
            }
            catch (OperationCanceledException)
            {
                Log.Info("[PreLogin] Session restoration cancelled (likely due to user switch)");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PreLogin] Failed to apply session state");
                throw;
            }
        }

        private async Task<Session> RestorePreLoginSessionAsync(PreLoginState state)
        {
            // Despite being async, the work here is synchronous. Expiry is checked before the
            // profile, so an expired session with no profile fails as expired.
            var session = Session.Parse(state.GetSdpSession());

            if (session.HasTcpTokenExpired())
            {
                Log.Error("[PreLogin] Session token expired");
                throw new InvalidOperationException("Pre-login session expired");
            }

            if (state.GetUserProfile() == null || string.IsNullOrEmpty(state.GetUserProfile().TenantId))
            {
                Log.Error("[PreLogin] Cannot restore session: UserProfile or TenantId is null");
                throw new InvalidOperationException("Pre-login session has invalid user profile or tenant ID");
            }

            // Certificates are configured for the captured tenant and session. The load result is
            // not checked.
            UserCertificates.Configure(state.GetUserProfile().TenantId, session);
            UserCertificates.CheckAndLoadCertificates(state.GetUserProfile().TenantId);

            // A channel that is not open is only logged. Restoration continues regardless.
            if (SdpV2Channel.State != SdpChannelState.Open)
            {
                Log.Warn("[PreLogin] SDP channel not open, may need to reopen");
            }

            return await Task.FromResult(session);
        }

        /// <summary>
        /// Points UserCertificates and all three config managers at the Windows user's SID, then
        /// saves the available configs under that SID. The saved SWG config is a new object
        /// carrying only the enabled flag from UserCertificates, and the UI is told that state with
        /// no error.
        /// </summary>
        private Task ApplyPreLoginConfigs(UserProfile userProfile, Session sdpSession, string windowsSid)
        {
            UserCertificates.UserSid = globalConfigManager.Sid = swgConfigManager.Sid = userConfigManager.Sid = windowsSid;

            if (globalConfigManager.GlobalConfig != null)
            {
                globalConfigManager.SaveConfig(windowsSid, globalConfigManager.GlobalConfig);
                Log.Info("[PreLogin] GlobalConfig copied from Session0 to Windows user directory");
            }

            if (swgConfigManager.SwgConfig != null)
            {
                swgConfigManager.SaveConfig(windowsSid, new SwgConfig { IsEnabled = UserCertificates.IsSwgEnabled });
                Log.Info("[PreLogin] SwgConfig copied from Session0 to Windows user directory");
                UiCallbacks?.OnSwgEnabledChanged(new SwgStateAndError { Enabled = UserCertificates.IsSwgEnabled, IsError = false });
            }

            ApplyUserProfile(userProfile, sdpSession, windowsSid);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the security checks for a restored pre-login session. On either failure type the
        /// VPN is terminated before the exception is rethrown. Other exceptions pass through
        /// untouched.
        /// </summary>
        private async Task PreLoginSecurityCheck(CancellationToken cancellationToken = default)
        {
            try
            {
                Log.Info("[PreLogin] Executing security checks (deferred from Session0)");
                await DpcSecurityCheck(cancellationToken);
                Log.Info("[PreLogin] Security checks completed successfully");
            }
            catch (DpcCheckFailedException ex)
            {
                Log.Error(ex, "[PreLogin] DPC check failed during pre-login session restore");
                await VpnService.Terminate("DPC Security check failed");
                throw;
            }
            catch (SecurityCheckException ex)
            {
                Log.Error(ex, "[PreLogin] Security check failed during pre-login session restore");
                await VpnService.Terminate("Security check failed");
                throw;
            }
        }

        /// <summary>
        /// Makes the captured profile current, stores the session protected and enables quick login
        /// before saving. The user config is then saved under the Windows SID when one exists.
        /// </summary>
        private void ApplyUserProfile(UserProfile userProfile, Session sdpSession, string windowsSid)
        {
            UserProfileManager.SetCurrentProfile(userProfile);
            UserProfileManager.CurrentUserProfile.ProtectedSdpSession = StringProtection.Protect(sdpSession.ToString());
            UserProfileManager.CurrentUserProfile.QuickLoginEnabled = true;
            UserProfileManager.Save(true, false);
            Log.Info("User profile applied with session persistence enabled: " + userProfile.UserID);

            if (userConfigManager.UserConfig != null)
            {
                userConfigManager.SaveConfig(windowsSid, userConfigManager.UserConfig);
                Log.Info("[PreLogin] UserConfig copied from Session0 to Windows user directory");
            }
        }

        /// <summary>
        /// Sets the session on UserCertificates and marks VPN restoration before any listener is
        /// called. Listeners then get OnSessionStarting and OnSessionStarted, as in AfterLogin.
        /// </summary>
        private async Task NotifyPreLoginSessionAsync(PreLoginState state, string windowsSid)
        {
            var userSession = new SessionEventArgs(windowsSid);
            UserCertificates.CurrentUserSession = userSession;
            _workspaceService.MarkVpnServiceRestoration();
            Log.Info("[PreLogin] VPN service restoration marked - VpnSvc will skip Launch/Terminate");
            Log.Info($"[PreLogin] Notifying {_userSessionAware.Count()} session-aware services");
            SendStatusToUserSessionAware(user => user.OnSessionStarting(userSession));
            SendStatusToUserSessionAware(user => user.OnSessionStarted(userSession));
            await Task.CompletedTask;
        }

        /// <summary>
        /// Auto-logout starts for the session before the profile is checked. Idle settings come
        /// from the profile only, with no troubleshooting override, and a missing SignOutOnIdle
        /// section skips idle monitoring with a warning.
        /// </summary>
        private async Task StartIdleMonitorAsync(Session sdpSession, string windowsSid)
        {
            _autoLogoutProvider.StartForSession(sdpSession);
            Log.Info("Auto-logout service started for user " + windowsSid);

            try
            {
                if (UserProfileManager.CurrentUserProfile?.SignOutOnIdle == null)
                {
                    Log.Warn("Cannot start idle monitoring: CurrentUserProfile or SignOutOnIdle is null");
                    return;
                }

                _idleMonitoringProvider.IsEnabled = UserProfileManager.CurrentUserProfile.SignOutOnIdle.SignOutOnIdleEnabled;
                _idleMonitoringProvider.IdleTimeoutMinutes = UserProfileManager.CurrentUserProfile.SignOutOnIdle.IdleTimeoutMinutes;
                await _idleMonitoringProvider.StartAsync();
                Log.Info($"Idle monitoring started: IsEnabled={_idleMonitoringProvider.IsEnabled}, IdleTimeoutMinutes={_idleMonitoringProvider.IdleTimeoutMinutes}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to start idle monitoring");
            }
        }

        /// <summary>
        /// Removes the idle and profile-change handlers added in the constructor. Any error during
        /// disposal is logged rather than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Unsubscribe from events to prevent memory leaks
                if (_idleMonitoringProvider != null)
                {
                    _idleMonitoringProvider.IdleChanged -= OnIdleChanged;
                }

                if (UserProfileManager != null)
                {
                    UserProfileManager.OnUserProfileChanged -= OnUserProfileChanged;
                }

                _loginAndLogoutLock?.Release(nameof(Dispose));
                _loginCancellationTokenSource?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during LoginSvc disposal");
            }
        }

        /// <summary>
        /// A failed result. Error stays null when no error is supplied, as in several early returns
        /// of AutoLoginWithSid.
        /// </summary>
        private LoginCallResult SendLoginCallResultBad(ILoginError errorType = null)
        {
            return new LoginCallResult
            {
                LoginSucceeded = false,
                Error = errorType
            };
        }

        /// <summary>
        /// Success always claims a new SDP channel. The pre-login and same-user paths build their
        /// own results with NewSdpChannelOpened false.
        /// </summary>
        private LoginCallResult SendLoginCallResultOk()
        {
            return new LoginCallResult
            {
                LoginSucceeded = true,
                NewSdpChannelOpened = true
            };
        }
    }
}
