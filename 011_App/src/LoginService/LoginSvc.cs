/*
 * Signs a Windows user in to an SDP-based connection and back out again, and keeps one shared
 * LoginState that the UI and other services read. Each login entry point turns the caller's SID
 * into a user session and gets an SDP session, either from the web API or by restoring a saved
 * one. It configures the device context under its token lock and hands off to
 * SetupSessionAndOpenSdpAsync, which registers certificates, opens the SDP channel and the SDP v2
 * connection, runs the security check, saves the protected session and starts the session-aware
 * services and idle monitoring. Login, auto-login, CancelLogin and Logout each run while holding
 * _loginLock, and the cancellation source for the running login sits in _loginCts behind _ctsLock.
 * Every status change goes through RaiseLoginStatusChanged, which also toggles SDP v2 event
 * processing and notifies the session keeper when the status returns to Idle.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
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
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using sdpv2.api.constants;
using SwgEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using xEMf5DrW0ei0VyweGkU;

namespace LoginServices
{
    /// <summary>
    /// Holds the login state machine: _loginState.Status moves from Idle to SigningIn through
    /// ReportLoginProgress, then to SignedIn at the end of SetupSessionAndOpenSdpAsync, and from
    /// SignedIn through SigningOut back to Idle in SignOutAsync; a failed setup drops straight back
    /// to Idle. The single _loginState object is changed in place and handed out by GetLoginStatus
    /// and the status events, so readers see its live values rather than a snapshot.
    /// </summary>
    public class LoginSvc : ILoginSvc, LoginStateStore
    {
        /// <summary>
        /// Raised from RaiseLoginStatusChanged before ILoginSvcCallback.OnLoginStatusChanged, with
        /// the shared _loginState instance as its argument; a handler that keeps the reference sees
        /// later changes to it.
        /// </summary>
        public event Action<LoginState> LoginStatusChanged;
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly EventReporting.YarkonEventReporter _eventReporter;
        private readonly IHostEvents _hostEvents;
        private readonly IEnumerable<IUserSessionAware> _sessionAwareServices;
        /// <summary>
        /// Serializes every login flow with CancelLogin and Logout. SignOutAsync does not take it,
        /// so each of its callers already holds it. CancelLogin waits on it synchronously, so a
        /// cancellation blocks until the running flow has left its finally block.
        /// </summary>
        private readonly LoggingSemaphoreLock _loginLock = new LoggingSemaphoreLock { LogOnlyContention = false };
        private readonly SwgManager _swgManager;
        private readonly ISessionTracker _sessionTracker;
        private readonly ConnectionTracker _connectionTracker;
        private readonly SwgConfigManager _swgConfigManager;
        private readonly UserConfigManager _userConfigManager;
        private readonly GlobalConfigManager _globalConfigManager;
        private readonly DriverInstaller _driverInstaller;
        private readonly ITrustedNetworkManager _trustedNetworkManager;
        private readonly ILoginSvcCallback _loginCallback;
        private readonly IEventReportingSvc _eventReportingSvc;
        private readonly IWifiSecurityService _wifiSecurityService;
        private readonly SdpChannel _sdpChannel;
        private readonly ISdpV2Manager _sdpV2Manager;
        private IDeviceContextAdapter _deviceContext;
        private readonly IUiLauncher _uiLauncher;
        private readonly CallbackHolder<ISvcToUiCallbacks> _uiCallbacksHolder;
        /// <summary>
        /// Created once in the constructor and never replaced; every method changes its fields
        /// directly.
        /// </summary>
        private LoginState _loginState;
        private ISessionKeeper _sessionKeeper;
        private readonly ITenantSessionOrchestrator _tenantOrchestrator;
        /// <summary>
        /// Token source of the login in progress. Each login entry point replaces it under
        /// _ctsLock, and its finally sets it back to null. Certificate registration, session
        /// restore, the tenant orchestrator and AssignUserToDeviceWithRetryAsync all take their
        /// token from it, so when CancelLogin cancels it their retry waits stop.
        /// </summary>
        private CancellationTokenSource _loginCts = new CancellationTokenSource();
        /// <summary>
        /// Guards only the swap and cancellation of _loginCts, not the rest of the login state.
        /// </summary>
        private object _ctsLock = new object();
        /// <summary>
        /// When false, SignOutAsync also shuts down the SWG manager; within this class only the
        /// IsActive setter changes it.
        /// </summary>
        private bool _isActive = true;
        private readonly BillingClient _securityCheckService;
        private readonly IIdleMonitor _idleMonitor;
        private readonly IIdleTimeProvider2 _idleTimeProvider;
        /// <summary>
        /// Mirrors the switch-users feature flag. AutoLoginWithSid reads it to decide whether a
        /// different Windows user may take over the device after its certificates were updated.
        /// </summary>
        private bool _isSwitchUserEnabled;

        private SdpChannel Channel
        {
            get { return _sdpChannel; }
        }

        private IUiLauncher UiLauncher
        {
            get { return _uiLauncher; }
        }

        private CallbackHolder<ISvcToUiCallbacks> UiCallbacksHolder
        {
            get { return _uiCallbacksHolder; }
        }

        private ISvcToUiCallbacks UiCallbacks
        {
            // Resolved from the holder on every access, so it can change between calls and may be
            // null; most callers here use the null-conditional operator.
            get { return UiCallbacksHolder?.k20jUV0EIRb(); }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }

        public BillingClient SecurityCheckService
        {
            get { return _securityCheckService; }
        }

        /// <summary>
        /// Reads and writes straight through to _loginState, the same field the login methods set.
        /// </summary>
        public LoginType LoginType
        {
            get { return _loginState.LoginType; }
            set { _loginState.LoginType = value; }
        }

        public bool IsSwitchUserEnabled
        {
            get { return _isSwitchUserEnabled; }
            private set { _isSwitchUserEnabled = value; }
        }

        /// <summary>
        /// Copies the dependencies and builds the initial Idle state. It then subscribes to idle
        /// changes, UI callback changes, profile changes and the switch-users feature flag; Dispose
        /// removes the idle and profile subscriptions.
        /// </summary>
        public LoginSvc(
            SdpChannel sdpChannel,
            ISdpV2Manager sdpV2Manager,
            IDeviceContextAdapter deviceContext,
            BillingClient securityCheckService,
            SwgManager swgManager,
            IUiLauncher uiLauncher,
            ISessionTracker sessionTracker,
            ConnectionTracker connectionTracker,
            CallbackHolder<ISvcToUiCallbacks> uiCallbacksHolder,
            IHostEvents hostEvents,
            IEnumerable<IUserSessionAware> sessionAwareServices,
            ITrustedNetworkManager trustedNetworkManager,
            ILoginSvcCallback loginCallback,
            SwgConfigManager swgConfigManager,
            UserConfigManager userConfigManager,
            GlobalConfigManager globalConfigManager,
            DriverInstaller driverInstaller,
            IEventReportingSvc eventReportingSvc,
            IWifiSecurityService wifiSecurityService,
            ISessionKeeper sessionKeeper,
            ITenantSessionOrchestrator tenantOrchestrator,
            IIdleMonitor idleMonitor,
            IIdleTimeProvider2 idleTimeProvider,
            EventReporting.YarkonEventReporter eventReporter)
        {
            _sdpChannel = sdpChannel;
            _sdpV2Manager = sdpV2Manager;
            _securityCheckService = securityCheckService;
            _swgManager = swgManager;
            _sessionTracker = sessionTracker;
            _connectionTracker = connectionTracker;
            _uiLauncher = uiLauncher;
            _uiCallbacksHolder = uiCallbacksHolder;
            _deviceContext = deviceContext;
            _hostEvents = hostEvents;
            // ToList takes a fixed snapshot, so ForEachSessionAware and the Windows-credentials
            // loop walk the same services in the same order on every call, and a lazy sequence is
            // not evaluated again each time.
            _sessionAwareServices = sessionAwareServices.ToList();
            _trustedNetworkManager = trustedNetworkManager;
            _loginCallback = loginCallback;
            _globalConfigManager = globalConfigManager;
            _userConfigManager = userConfigManager;
            _swgConfigManager = swgConfigManager;
            _driverInstaller = driverInstaller;
            _eventReportingSvc = eventReportingSvc;
            _wifiSecurityService = wifiSecurityService;
            _tenantOrchestrator = tenantOrchestrator;
            _idleMonitor = idleMonitor;
            _idleTimeProvider = idleTimeProvider;
            _eventReporter = eventReporter;
            // Starts Idle with LoginType None. Tenant and user name come from the profile returned
            // by _hostEvents.Yw0j8jbY03q() and stay null when that returns null.
            _loginState = new LoginState()
            {
                TenantId = _hostEvents.Yw0j8jbY03q()?.TenantId,
                UserName = _hostEvents.Yw0j8jbY03q()?.UserName,
                Status = LoginStatus.Idle,
                ProgressMessage = String.Empty,
                Sid = String.Empty,
                LoginType = LoginType.None,
            };
            _sessionKeeper = sessionKeeper;
            _idleMonitor.xMAjRIwN4kO(OnIdleStateChanged);
            UiCallbacksHolder.NGej63tTB9x(OnUiCallbacksChanged);
            _hostEvents.IY0AKH36qF(OnProfileChanged);

            // Subscribe to feature flag changes for switch users
            IsSwitchUserEnabled = _globalConfigManager.SubscribeToFeatureFlag(
                "ffKey.agent.switch.users.enabled",
                OnSwitchUsersFeatureFlagChanged);
        }

        /// <summary>
        /// Runs on each flag change; the starting value is the one SubscribeToFeatureFlag returned
        /// in the constructor.
        /// </summary>
        private void OnSwitchUsersFeatureFlagChanged(bool enabled)
        {
            Logger.Info($"Switch user feature flag changed. New value: {enabled}");
            IsSwitchUserEnabled = enabled;
        }

        /// <summary>
        /// Called when the UI registers or replaces its callbacks. Only while the status is Idle
        /// does it send OnSignOut with no notification, so a newly attached UI learns that no one
        /// is signed in; in other states the UI relies on the normal status events.
        /// </summary>
        private void OnUiCallbacksChanged(object sender, EventArgs e)
        {
            if (_loginState.Status == LoginStatus.Idle)
            {
                UiCallbacks?.OnSignOut(null);
            }
        }

        /// <summary>
        /// Returns an already completed task that is true only for LoginWithImplicitToken and
        /// SignInWithWindowsCredentials. PerformSecurityCheckAsync asks this first, so these two
        /// types skip the device checks even when the device requires them.
        /// </summary>
        public Task<bool> IsSecurityCheckNotNeededForSpecificSignIn()
        {
            if (_loginState.LoginType == LoginType.LoginWithImplicitToken || _loginState.LoginType == LoginType.SignInWithWindowsCredentials)
            {
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Reads the iss claim from a compact JWT without checking its signature. The token must
        /// split on '.' into exactly three parts, and the middle part is base64url-decoded and
        /// parsed as UTF-8 JSON. It returns null for another part count (for example "a.b" gives
        /// two), for a missing claim, or for any decode or parse error, which is logged. A null
        /// token throws inside the try and also yields null.
        /// </summary>
        internal static string ExtractIssuerFromJwt(string token)
        {
            try
            {
                var array = token.Split('.');
                if (array.Length != 3)
                {
                    return null;
                }

                var bytes = P81JwtPayload.Base64UrlDecode(array[1]);
                var jobject = JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));

                return jobject["iss"]?.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to extract issuer from JWT token");
                return null;
            }
        }

        /// <summary>
        /// Accepts an issuer only when it is non-empty, parses as an absolute URI, and has a host
        /// inside one of the allowed environment domains. On each failure error gets a message; on
        /// success it stays null. A relative string such as "auth" makes the Uri constructor throw
        /// UriFormatException and is reported as an invalid format.
        /// </summary>
        public static bool ValidateIssuerUrl(string issuerUrl, out string error)
        {
            error = null;

            if (String.IsNullOrEmpty(issuerUrl))
            {
                error = "Issuer URL is required";
                return false;
            }

            try
            {
                Uri uri = new Uri(issuerUrl);
                // Any over the allowed environment list; an empty list rejects every issuer.
                if (!ConfigurationManager.GetAllowedEnvironmentList().Any(domain => IsHostInDomain(uri.Host, domain)))
                {
                    error = "Authentication server '" + uri.Host + "' is not from a trusted WeldeVel domain";
                    return false;
                }

                return true;
            }
            catch (UriFormatException)
            {
                error = "Invalid issuer URL format";
                return false;
            }
        }

        /// <summary>
        /// Matches a host against a domain or any subdomain of it, ignoring case and any leading
        /// dots on the domain. With domain ".x.y" the suffix is "x.y": both "x.y" and "api.x.y"
        /// match, while "zx.y" does not, because a subdomain match needs the dot before the suffix.
        /// An empty host or domain, or a domain made only of dots, never matches.
        /// </summary>
        private static bool IsHostInDomain(string host, string domain)
        {
            if (String.IsNullOrEmpty(host) || String.IsNullOrEmpty(domain))
            {
                return false;
            }

            var suffix = domain.TrimStart('.');
            if (suffix.Length == 0)
            {
                return false;
            }

            return host.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Interactive sign-in with an ID token. The type from args is set first and stays in force
        /// through SetupSessionAndOpenSdpAsync, where PerformSecurityCheckAsync and the
        /// session-aware branch read it; only after success is it overwritten with UserCredentials.
        /// Failures come back as a LoginCallResult rather than an exception, and both catch blocks
        /// reset LoginType to None.
        /// </summary>
        public async Task<LoginCallResult> Login(LoginArgs args)
        {
            CancellationTokenSource loginCts = null;
            try
            {
                _loginState.LoginType = args.loginType;
                // The local copy lets the finally clear the field only if no later login has
                // replaced it. The source is published before waiting on _loginLock, so
                // CancelLogin can cancel it even while this call is still queued.
                lock (_ctsLock)
                    _loginCts = loginCts = new CancellationTokenSource();

                BasicLogger.StartFlow("LOGIN");
                await _loginLock.WaitAsync("Login");

                // Throws when the caller's SID cannot be read or the host rejects the session; the
                // general catch turns that into a failure result.
                var session = CreateUserSessionAndLoadProfile(args.clientPid);
                // Each login stores a fresh GUID on the profile as its session id; SignOutAsync
                // sets it back to null.
                _hostEvents.Yw0j8jbY03q().SessionId = Guid.NewGuid().ToString();

                // Parsing comes before the issuer check, so a malformed token fails here and
                // reaches the general catch as a generic login error.
                var payload = P81JwtPayload.Parse(args.idToken);

                // A missing or unreadable issuer gives null, which ValidateIssuerUrl rejects with
                // "Issuer URL is required". The UnauthorizedAccessException is never thrown; it is
                // only passed to LoginCallResultFromException, which logs it and maps it to the
                // generic login-failed error.
                if (!ValidateIssuerUrl(ExtractIssuerFromJwt(args.idToken), out var validationError))
                {
                    Logger.Error($"JWT issuer validation failed: {validationError}");
                    var error = new UnauthorizedAccessException($"Invalid authentication server: {validationError}");
                    return LoginCallResultFromException(error);
                }

                // The raw JWT, together with the tenant from its payload, authenticates the web
                // API call that creates the SDP session.
                var authInfo = new SmbWebApiAuth(payload.RawJwt, payload.TenantId);
                var smbClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);
                ReportLoginProgress(ProgressMessageKeys.LAUNCH_VPN);
                Session sdpSession = null;
                // Session creation and Configure run between LockTokensForUpdate and
                // UnlockTokensForUpdate. The finally unlocks even when CreateSdpSession throws,
                // and the exception then ends the login through the general catch.
                _deviceContext.LockTokensForUpdate();
                try
                {
                    sdpSession = smbClient.CreateSdpSession(authInfo);
                    _deviceContext.Configure(payload.TenantId, sdpSession);
                }
                finally
                {
                    _deviceContext.UnlockTokensForUpdate();
                }

                // Passing true clears the tenant certificates so they are generated again before
                // the channel opens.
                await SetupSessionAndOpenSdpAsync(session, sdpSession, payload.TenantId, payload.Name, true);
                // Hands the device context's current SDP session to the session keeper through
                // AQnjLYr1tR8.
                _sessionKeeper.AQnjLYr1tR8(_deviceContext.SdpSession);

                _loginState.LoginType = LoginType.UserCredentials;
                return LoginCallResultFromSuccess();
            }
            catch (SecurityCheckException ex)
            {
                _loginState.LoginType = LoginType.None;
                Logger.Error("Login Failed. Security check not started. Exception:" + ex.Message);
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception e)
            {
                _loginState.LoginType = LoginType.None;
                return LoginCallResultFromException(e);
            }
            finally
            {
                // Runs on every path, including the early return after a failed issuer check.
                _loginLock.Release("Login");
                BasicLogger.FinishFlow("LOGIN");
                lock (_ctsLock)
                    if (_loginCts == loginCts)
                        _loginCts = null;
            }
        }

        /// <summary>
        /// Any provider failure is logged at debug level and reported as zero idle time.
        /// </summary>
        public async Task<TimeSpan> GetIdleTimeAsync()
        {
            try
            {
                return await _idleTimeProvider.GetCurrentIdleTimeAsync();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Failed to get idle time from provider");
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Login with a token the caller already holds. Unlike Login, the token is not parsed: the
        /// tenant comes from args.tenantId and the SDP session from CreateSdpSessionImplicit.
        /// LoginType stays LoginWithImplicitToken after success, which is what makes
        /// PerformSecurityCheckAsync skip the security check.
        /// </summary>
        public async Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args)
        {
            try
            {
                _loginState.LoginType = LoginType.LoginWithImplicitToken;

                lock (_ctsLock)
                    _loginCts = new CancellationTokenSource();

                BasicLogger.StartFlow("LOGIN");
                await _loginLock.WaitAsync("LoginWithImplicitToken");

                // Stays empty and is what SetupSessionAndOpenSdpAsync receives as the user name.
                string sid = String.Empty;
                var session = CreateUserSessionAndLoadProfile(args.clientPid);
                _hostEvents.Yw0j8jbY03q().SessionId = Guid.NewGuid().ToString();

                var authInfo = new SmbWebApiAuth(args.idToken, args.tenantId);
                var smbClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);
                ReportLoginProgress(ProgressMessageKeys.LAUNCH_VPN);
                Session sdpSession = null;
                _deviceContext.LockTokensForUpdate();
                try
                {
                    sdpSession = smbClient.CreateSdpSessionImplicit(authInfo);
                    _deviceContext.Configure(args.tenantId, sdpSession);
                }
                finally
                {
                    _deviceContext.UnlockTokensForUpdate();
                }

                await SetupSessionAndOpenSdpAsync(session, sdpSession, args.tenantId, sid, true);

                return LoginCallResultFromSuccess();
            }
            catch (SecurityCheckException ex)
            {
                Logger.Error("Login Failed. Security check not started. Exception:" + ex.Message);
                _loginState.LoginType = LoginType.None;
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception e)
            {
                _loginState.LoginType = LoginType.None;
                return LoginCallResultFromException(e);
            }
            finally
            {
                _loginLock.Release("LoginWithImplicitToken");
                BasicLogger.FinishFlow("LOGIN");
                // Clears _loginCts whatever source it holds at this point.
                lock (_ctsLock)
                    _loginCts = null;
            }
        }

        /// <summary>
        /// Gets the token itself by exchanging tenant id, email and API key through
        /// ObtainImpiclitToken, then continues as LoginWithImplicitToken does. The email becomes
        /// the user name, and LoginType stays ImplicitLogin, which does not skip the security
        /// check. No new profile session id is assigned here.
        /// </summary>
        public async Task<LoginCallResult> ImplicitLogin(LoginArgs args)
        {
            try
            {
                _loginState.LoginType = LoginType.ImplicitLogin;

                lock (_ctsLock)
                    _loginCts = new CancellationTokenSource();

                BasicLogger.StartFlow("LOGIN");
                await _loginLock.WaitAsync("ImplicitLogin");

                var session = CreateUserSessionAndLoadProfile(args.clientPid);

                var smbClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);
                var tokenResponse = smbClient.ObtainImpiclitToken(args.tenantId, args.email, args.apiKey);

                // A null or empty token ends the login with a failure that has no Error. The
                // return is inside the try, so the finally still releases _loginLock.
                if (String.IsNullOrEmpty(tokenResponse.Token))
                {
                    return LoginCallResultFromError();
                }

                var authInfo = new SmbWebApiAuth(tokenResponse.Token, args.tenantId);
                ReportLoginProgress(ProgressMessageKeys.LAUNCH_VPN);

                Session sdpSession = null;
                _deviceContext.LockTokensForUpdate();
                try
                {
                    sdpSession = smbClient.CreateSdpSessionImplicit(authInfo);
                    _deviceContext.Configure(args.tenantId, sdpSession);
                }
                finally
                {
                    _deviceContext.UnlockTokensForUpdate();
                }

                await SetupSessionAndOpenSdpAsync(session, sdpSession, args.tenantId, args.email, true);

                return LoginCallResultFromSuccess();
            }
            catch (SecurityCheckException ex)
            {
                _loginState.LoginType = LoginType.None;
                Logger.Error("Login Failed. Security check not started. Exception:" + ex.Message);
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception e)
            {
                _loginState.LoginType = LoginType.None;
                return LoginCallResultFromException(e);
            }
            finally
            {
                _loginLock.Release("ImplicitLogin");
                BasicLogger.FinishFlow("LOGIN");
                lock (_ctsLock)
                    _loginCts = null;
            }
        }

        /// <summary>
        /// Cancels in two phases. Under _ctsLock it cancels the running login's token and sets
        /// CancelAutoSignIn, which makes AutoLoginWithSid skip restoring the saved session. It then
        /// blocks on _loginLock until that login has finished and looks at the outcome. Idle means
        /// the cancellation or a failure ended the login; SignedIn means the login completed first,
        /// so it is signed out again while the saved authentication data is kept. Any other status
        /// is logged as an error.
        /// </summary>
        public void CancelLogin()
        {
            lock (_ctsLock)
            {
                try
                {
                    // _loginCts is null when no login is running; then only the lock phase below
                    // has any effect.
                    if (_loginCts != null)
                    {
                        _loginCts.Cancel();

                        _deviceContext.CancelAutoSignIn = true;
                        Logger.Info("Login cancellation initiated, waiting for completion...");
                    }
                }
                catch (Exception e)
                {
                    // Any exception from Cancel, such as one thrown by a registered callback, is
                    // logged, and the wait below still happens.
                    Logger.Warn(e, "login token cancellation failed");
                }
            }

            try
            {
                // A synchronous wait: the calling thread blocks until the running login releases
                // the lock.
                _loginLock.Wait("CancelLogin");

                switch (_loginState.Status)
                {
                    case LoginStatus.Idle:
                        Logger.Info("User " + _deviceContext.CurrentUserSession?.aS2Je2yJIW() + " logged out");
                        return;
                    case LoginStatus.SignedIn:
                        Logger.Info("User " + _deviceContext.CurrentUserSession?.aS2Je2yJIW() + " already logged in, quitting...");
                        // SignOutAsync runs while the status is still SignedIn, so the full
                        // teardown happens. keepSession true keeps the saved auth data.
                        SignOutAsync(null, true).GetAwaiter().GetResult();
                        _loginState.Status = LoginStatus.Idle;
                        return;
                }

                // Reached when the status is SigningIn or SigningOut once the lock has been
                // obtained.
                Logger.Error($"Incorrect login state after {nameof(CancelLogin)}: {_loginState.Status}");
            }
            finally
            {
                _loginLock.Release("CancelLogin");
            }
        }

        /// <summary>
        /// Sets the type and user name, then resolves the SID of args.clientPid before
        /// AutoLoginWithSid starts. An exception from that lookup reaches the caller instead of
        /// becoming a LoginCallResult.
        /// </summary>
        public async Task<LoginCallResult> AutoLogin(AutoLoginArgs args)
        {
            _loginState.LoginType = LoginType.TokenFromAutoSignInStorage;

            _deviceContext.UserName = args.userName;

            return await AutoLoginWithSid(GetClientProcessSid(args.clientPid), args.userPrincipalName);
        }

        /// <summary>
        /// Retries network failures forever, waiting 5 seconds between attempts, until the call
        /// succeeds or _loginCts is cancelled, which makes Task.Delay throw. An HttpClientException
        /// that is not a network issue, and any other exception, propagates to the caller. A blank
        /// user email is replaced by a local address built for the tenant.
        /// </summary>
        private async Task AssignUserToDeviceWithRetryAsync(SmbWebApiClient smbApiClient, string userSid, string userEmail, string tenantId)
        {
            Logger.Info($"AssignUserToDeviceWithRetryAsync called with userSid: {userSid}, userEmail: {userEmail}, tenantid: {tenantId}");

            if (string.IsNullOrWhiteSpace(userEmail))
            {
                userEmail = _deviceContext.BuildLocalUserEmail(tenantId);
                Logger.Warn("User principal name is empty, using local email " + userEmail + " instead.");
            }

            while (true)
            {
                try
                {
                    var deviceId = _deviceContext.InstallationId;
                    Logger.Info("CurrentUserProfile.TenantId: " + tenantId + " deviceId: " + deviceId);

                    var activationData = new ActivationData() { Email = userEmail };
                    var userIdInfo = await smbApiClient.AssignUserToDeviceAsync(tenantId, deviceId, activationData, _loginCts.Token);
                    Logger.Info("AssignUserToDeviceAsync completed successfully with userId: " + userIdInfo.UserId);
                    // Recorded only after the server has accepted the assignment. AutoLoginWithSid
                    // compares SessionUserSid with the caller's SID so it can skip reassigning the
                    // same user.
                    _deviceContext.SetSessionUserSid(userSid);
                    break; // Exit loop if successful
                }
                catch (HttpClientException ex)
                {
                    if (!ex.NetworkIssue)
                    {
                        throw;
                    }

                    Logger.Warn("AssignUserToDevice failed due to network problems, retrying...");
                    await Task.Delay(5000, _loginCts.Token); // Wait before retrying
                }
            }
        }

        /// <summary>
        /// Only logs the change, with the duration in minutes to one decimal, so 90 seconds prints
        /// as 1.5. Exceptions are logged and not rethrown.
        /// </summary>
        private void OnIdleStateChanged(object sender, IdleStateChangedEventArgs args)
        {
            try
            {
                Logger.Info($"Idle state changed: IsIdle={args.O6rrpWj53I()}, Duration={args.udLrmtdftr().TotalMinutes:F1} minutes");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error handling idle state change");
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown to whoever raised the profile event.
        /// </summary>
        private void OnProfileChanged(object sender, EventArgs e)
        {
            try
            {
                // Re-evaluate idle monitoring settings when user profile changes
                UpdateIdleMonitoringSettings();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating idle monitoring settings after profile change");
            }
        }

        /// <summary>
        /// Acts only while SignedIn and when the profile has SignOutOnIdle settings, and
        /// troubleshooting overrides, when enabled, win over the profile. The monitor is
        /// reconfigured and restarted only if its enabled flag or its timeout differs from the
        /// wanted values. With the monitor at enabled and 15 minutes and the profile saying enabled
        /// and 30, the timeout differs and a restart follows; identical values do nothing.
        /// </summary>
        private void UpdateIdleMonitoringSettings()
        {
            if (_loginState.Status == LoginStatus.SignedIn &&
                _hostEvents.Yw0j8jbY03q()?.SignOutOnIdle != null)
            {
                try
                {
                    var isEnabled = false;
                    var timeoutMinutes = 0;
                    if (Troubleshooting.IsEnabled())
                    {
                        isEnabled = Troubleshooting.IdleMonitoringEnabled();
                        timeoutMinutes = Troubleshooting.IdleTimeoutMinutes();
                    }
                    else
                    {
                        isEnabled = _hostEvents.Yw0j8jbY03q().SignOutOnIdle.SignOutOnIdleEnabled;
                        timeoutMinutes = _hostEvents.Yw0j8jbY03q().SignOutOnIdle.IdleTimeoutMinutes;
                    }

                    var needsRestart = false;

                    if (_idleMonitor.L7pjRaK3Zkd() != isEnabled || _idleMonitor.XMZjR0HinFY() != timeoutMinutes)
                    {
                        needsRestart = true;
                    }

                    // The restart is queued on the thread pool and not awaited, so this handler
                    // returns before monitoring has stopped and started again;
                    // RestartIdleMonitoringAsync logs its own failures.
                    if (needsRestart)
                    {
                        Logger.Info($"Updating idle monitoring settings: IsEnabled={isEnabled}, IdleTimeoutMinutes={timeoutMinutes}");

                        // Update idle monitor settings
                        _idleMonitor.tOvjRfkokkb(isEnabled);
                        _idleMonitor.WFWjRh4rfmD(timeoutMinutes);

                        // Restart the idle monitoring service with new settings in background
                        Task.Run(RestartIdleMonitoringAsync);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error in UpdateIdleMonitoringSettings");
                }
            }
        }

        /// <summary>
        /// Completes when SDP v2 reports Disconnected, and returns a completed task at once if it
        /// already is. Otherwise a local handler is subscribed before t1rjUPNBYJE is called, so a
        /// Disconnected state raised during that call is not missed; the handler unsubscribes
        /// itself and completes the task. There is no timeout, so the task stays pending until that
        /// state arrives.
        /// </summary>
        private Task DisconnectFromSdpV2Async()
        {
            if (_sdpV2Manager.jDuj8ckQEo2() == ChannelState.Disconnected)
            {
                Logger.Debug("Already disconnected from sdpv2, exiting");
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource();

            void OnChannelStateChanged(object sender, ChannelState state)
            {
                Logger.Debug($"OnStateChange event received: {state}");
                if (state == ChannelState.Disconnected)
                {
                    Logger.Info("SDPV2Manager reached Disconnected state. Unsubscribing event handler and completing task.");
                    _sdpV2Manager.HkSj8P3dKJl(OnChannelStateChanged);
                    // TrySetResult does not throw if a second Disconnected event arrives before
                    // the unsubscription takes effect.
                    tcs.TrySetResult();
                }
            }

            Logger.Debug("Subscribing to SDPV2Manager.OnStateChange to wait for Disconnected state.");
            _sdpV2Manager.MRVj8t4MM3x(OnChannelStateChanged);
            _sdpV2Manager.t1rjUPNBYJE();
            return tcs.Task;
        }

        /// <summary>
        /// Returned when a different Windows user would need the device reassigned while the
        /// switch-users flag is off; the result carries the switch-user-failed notification.
        /// </summary>
        private LoginCallResult CreateFailedLoginToSiwResult(string loggedInWithSid, string newUserSid)
        {
            Logger.Info($"Switch user reassignment is disabled by feature flag. User switch detected from {loggedInWithSid} to {newUserSid}");
            var error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.SWITCH_USER_FAILED_TITLE, NotificationMessageKeys.SWITCH_USER_FAILED_MESSAGE);
            return LoginCallResultFromError(error);
        }

        /// <summary>
        /// Automatically logs in the user.
        /// </summary>
        public async Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier clientProcSid, string userPrincipalName)
        {
            // Signs in the Windows user who owns the client process without user interaction. If
            // that SID is already signed in, the UI is launched and success is returned without a
            // new channel. Otherwise it restores the saved SDP session when quick login allows it.
            // If nothing is restored, it falls back to the tenant orchestrator, and, for a
            // different user on a device whose certificates were updated, to reassigning the
            // device. Failures come back as LoginCallResult values.
            try
            {
                lock (_ctsLock)
                    _loginCts = new CancellationTokenSource();
                await _loginLock.WaitAsync("AutoLoginWithSid");

                // The chained assignment gives all three config managers the same SID string, so
                // each one works with this user's settings.
                if (clientProcSid != null)
                    _swgConfigManager.Sid = _userConfigManager.Sid = _globalConfigManager.Sid = clientProcSid.Value;

                var globalConfig = _globalConfigManager.GlobalConfig;

                // Sends the support links from the global config to the UI only while the web API
                // has no app config with a chat link.
                if (globalConfig != null && WebApi.AppConfig?.LiveChatUrl == null)
                {
                    UiCallbacks.OnAppConfigReceived(new SdpAppConfig {
                        LiveChatUrl = globalConfig.LiveChatUrl,
                        KnowledgeBaseUrl = globalConfig.KnowledgeBaseUrl,
                    });
                }

                if (_loginState.Status == LoginStatus.SignedIn)
                {
                    // SIDs are compared ignoring case.
                    if (String.Equals(_loginState.Sid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("Launch from AutoLoginWithSid");
                        await UiLauncher.Launch(_hostEvents.Yw0j8jbY03q()?.ConnectOnLaunch?.Value ?? false);
                        _loginState.LoginType = LoginType.TokenFromAutoSignInStorage;
                        // NewSdpChannelOpened false tells the caller that the existing channel was
                        // kept.
                        return new LoginCallResult()
                        {
                            LoginSucceeded = true,
                            NewSdpChannelOpened = false
                        };
                    }
                    else
                    {
                        // Sign another user out if the new user sid differs to the current one
                        Logger.Error("Login called with other user still logged in. Forcing complete sign out...");
                        // With keepSession false, the previous user's saved authentication data is
                        // cleared too.
                        await SignOutAsync(NotificationResourceHelper.CreateLogoutNotification(NotificationTitleKeys.LOGIN_FROM_ANOTHER_USER_TITLE, NotificationMessageKeys.LOGIN_FROM_ANOTHER_USER_MESSAGE), false);
                    }
                }

                // Records the SID in _loginState.Sid; null means the host rejected the session.
                var userSession = CreateUserSession(clientProcSid);
                if (userSession == null)
                    return LoginCallResultFromError();

                var profile = _hostEvents.Yw0j8jbY03q();

                // A profile still on legacy encryption never signs in here. If it holds a saved
                // session, that session is re-encrypted with the current algorithm, the device is
                // logged out, the auth data is cleared and the profile is saved as current. In
                // every case the expired-session error is returned.
                if (profile.EncryptionAlgVersion == UserProfile.EncryptionAlg.Legacy)
                {
                    // Check if its tokens are not corrupt
                    if (!String.IsNullOrWhiteSpace(profile.ProtectedSdpSession))
                    {
                        var token = StringProtection.LegacyUnprotect(profile.ProtectedSdpSession);
                        profile.ProtectedSdpSession = StringProtection.Protect(token);

                        Logger.Debug($"{nameof(LogoutFromWebApiAndClearAuthData)} was raised because of re-encrypt");
                        await LogoutFromWebApiAndClearAuthData(profile);
                        profile.EncryptionAlgVersion = UserProfile.EncryptionAlg.Current;
                        _hostEvents.C78j8MpJ6nH(false, false);
                    }

                    return LoginCallResultFromError(NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.EXPIRED_SESSION_TITLE, NotificationMessageKeys.EXPIRED_SESSION_MESSAGE));
                }

                // The driver installer's hOGj0g9Qxw1 is awaited before any network step.
                await _driverInstaller.hOGj0g9Qxw1();

                // Wi-Fi security follows the user config here; after a successful setup,
                // SetupSessionAndOpenSdpAsync sets it again from the profile.
                _wifiSecurityService.aW8hcOFKiE(_userConfigManager.UserConfig.IsWifiSecurityEnabled);

                Session previousSdpSession = null;
                // The saved session is used only when no cancel or sign-out has set
                // CancelAutoSignIn, the profile holds both a session and a tenant, and
                // QuickLoginEnabled is true. That flag is set at the end of every successful setup
                // and cleared along with the auth data.
                if (!_deviceContext.CancelAutoSignIn &&
                      _hostEvents.Yw0j8jbY03q().SdpSession != null &&
                      _hostEvents.Yw0j8jbY03q().TenantId != null &&
                      _hostEvents.Yw0j8jbY03q().QuickLoginEnabled)
                {
                    var smbClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);

                    // ApplyTokensHotfix may rewrite the profile's protected session, so it runs
                    // before the saved session is read.
                    ApplyTokensHotfix(clientProcSid);
                    _deviceContext.LockTokensForUpdate();
                    try
                    {
                        // Null when the saved session cannot be used; Configure and the session
                        // keeper then receive null, and the fallback below runs.
                        previousSdpSession = await RestoreSdpSessionAsync(smbClient, _hostEvents.Yw0j8jbY03q().SdpSession, clientProcSid, _loginCts.Token);
                        _deviceContext.Configure(_hostEvents.Yw0j8jbY03q().TenantId, previousSdpSession);
                        _sessionKeeper.geFjLX0egbK(previousSdpSession);
                    }
                    finally
                    {
                        _deviceContext.UnlockTokensForUpdate();
                    }

                    string currentTenantId = _hostEvents.Yw0j8jbY03q().TenantId;
                    // Only a non-empty tenant from the orchestrator that differs from the
                    // profile's tenant counts as a switch. RaiseLoginStatusChanged passes false to
                    // the same cx9j8aTTNRW call whenever the status becomes SigningIn.
                    var resolvedTenant = _tenantOrchestrator.Hb7b091NfV();

                    // Only trigger tenant switch if resolved tenant is different and valid 
                    if (!string.IsNullOrEmpty(resolvedTenant) && resolvedTenant != currentTenantId)
                    {
                        Logger.Warn($"Tenant switch detected: {currentTenantId} -> {resolvedTenant}");
                        _sdpV2Manager.cx9j8aTTNRW(true);
                        Logger.Info("SDPV2EventsProcessing enabled due to tenant switch.");
                    }
                }

                // Fallback when nothing was restored or no tenant is known. Every path through
                // this block returns a failure with no Error, including the one where giobhS75j2
                // returned true and SDP v2 was configured; SetupSessionAndOpenSdpAsync is not
                // reached from here.
                if (previousSdpSession == null || _hostEvents.Yw0j8jbY03q().TenantId == null)
                {
                    bool result = await _tenantOrchestrator.giobhS75j2(clientProcSid.Value, _loginCts.Token, userPrincipalName);
                    Logger.Info($"processed result: {result}");

                    if (result)
                    {
                        await _sdpV2Manager.Configure(_deviceContext.TenantId);
                        _sdpV2Manager.vOrjUtHvJHP();
                    }
                    else if (_deviceContext.SessionUserSid == clientProcSid.Value)
                    {
                        // SessionUserSid already equals this SID, so the device is not reassigned.
                        Logger.Info("User is the same (" + clientProcSid.Value + "), skipping reassign api call.");
                    }
                    else
                    {
                        // Clears the tenant and session on the device context before the
                        // certificates of the original tenant are checked.
                        _deviceContext.Configure(null, null);
                        string orginalTenant = _deviceContext.OriginalTenantId;

                        // Without an original tenant there are no certificates to check, and the
                        // call fails.
                        if (String.IsNullOrEmpty(orginalTenant))
                        {
                            Logger.Info("No tenant available for certificates check");
                            return LoginCallResultFromError();
                        }
                        var certificateState = _deviceContext.CheckAndLoadCertificates(orginalTenant);
                        Logger.Debug($"CheckAndLoadCertificates result: {certificateState} for tenantId: {orginalTenant}");

                        // Only a CertsUpdated result leads to reassignment; any other result falls
                        // through to the failure below.
                        if (certificateState == CertificateUpdateResult.CertsUpdated)
                        {
                            Logger.Info($"IsSwitchUserEnabled value: {IsSwitchUserEnabled}");
                            if (!IsSwitchUserEnabled)
                            {
                                return CreateFailedLoginToSiwResult(_deviceContext.SessionUserSid, clientProcSid.Value);
                            }

                            Logger.Info($"Switch user reassignment is enabled. Proceeding with automatic user reassignment from {_deviceContext.SessionUserSid} to {clientProcSid.Value}.");
                            // The channel is closed if it is open, and the wait runs in every case
                            // with no timeout, so reassignment starts from a closed channel.
                            if (Channel.State == SdpChannelState.OpenedConfigured || Channel.State == SdpChannelState.Opened)
                            {
                                Channel.TriggerClose();
                            }
                            Channel.WaitForCloseIndefinitely(CancellationToken.None);

                            // A failed SDP v2 disconnect is logged, and reassignment continues.
                            try
                            {
                                Logger.Debug("Disconnecting from SDP V2 during auto login");
                                await DisconnectFromSdpV2Async();
                                Logger.Debug("Disconnect call to SDP V2 manager completed, waiting for Disconnected event...");
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "Error while disconnecting from SDP V2 during auto login");
                            }

                            var smbClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);
                            // Reassigns the device to this SID and user principal name in the
                            // original tenant, retrying network failures. SDP v2 is then
                            // configured for that tenant, and vOrjUtHvJHP is called as in
                            // ConnectToSdpV2.
                            await AssignUserToDeviceWithRetryAsync(smbClient, clientProcSid.Value, userPrincipalName, orginalTenant);
                            await _sdpV2Manager.Configure(orginalTenant);
                            _sdpV2Manager.vOrjUtHvJHP();
                        }
                    }

                    return LoginCallResultFromError();
                }

                // Uses the restored session with cleanCertificates false, so the existing tenant
                // certificates are kept.
                await SetupSessionAndOpenSdpAsync(userSession, previousSdpSession, _hostEvents.Yw0j8jbY03q().TenantId, _hostEvents.Yw0j8jbY03q().UserName, false);
                _loginState.LoginType = LoginType.TokenFromAutoSignInStorage;
                // Recording the SID lets a later call for the same user take the branch that skips
                // reassignment.
                _deviceContext.SetSessionUserSid(clientProcSid.Value);

                // Trusted wired networks come from the service settings only on this path;
                // SignOutAsync empties and disables them.
                _trustedNetworkManager.Ul9wpV5pMs(ServiceSettings.Instance.TrustedWiredNetworks);
                _trustedNetworkManager.HMj9qJ87jh(ServiceSettings.Instance.TrustedWiredNetworksEnabled);
                return LoginCallResultFromSuccess();
            }
            catch (SecurityCheckException ex)
            {
                _loginState.LoginType = LoginType.None;
                Logger.Error("Login Failed. Security check not started. Exception:" + ex.Message);
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception e)
            {
                _loginState.LoginType = LoginType.None;
                return LoginCallResultFromException(e);
            }
            finally
            {
                _loginLock.Release("AutoLoginWithSid");
                lock (_ctsLock)
                    _loginCts = null;
            }
        }

        /// <summary>
        /// One-time repair that AutoLoginWithSid runs before it restores a saved session. It reads
        /// the flag named by Constants.NeedToUpdateUserTokenVal from the product's "_tmp" registry
        /// key. An ArgumentException is taken to mean the key is absent, and other read errors also
        /// skip the repair. A flag of 1 copies ProtectedSdpSession from the service-wide state file
        /// into this user's profile file and the in-memory profile, then deletes the key. A flag of
        /// 0 or an absent value does nothing, and any other value is logged and leaves the key in
        /// place.
        /// </summary>
        public void ApplyTokensHotfix(SecurityIdentifier userSid)
        {
            object hotfixValue;
            try
            {
                hotfixValue = RegistryManager.GetValue("SOFTWARE\\" + DorlaTorProcess.ProductName + "_tmp", Constants.NeedToUpdateUserTokenVal);
            }
            catch (ArgumentException ex)
            {
                Logger.Info("Tokens hotfix key does not exist, skipping applying hotfix for tokens. Error: " + ex.Message);
                return;
            }
            catch (Exception ex)
            {
                Logger.Info(ex, "Unexpected exception when reading tokens hotfix flag. Hotfix will not be applied");
                return;
            }

            // An absent value reads as null and counts as 0.
            int hotfixFlag = (int)(hotfixValue ?? 0);
            switch (hotfixFlag)
            {
                case 0:
                    Logger.Info("Tokens hotfix is not required, skipping...");
                    return;
                case 1:
                    Logger.Info("Applying tokens hotfix");
                    try
                    {
                        try
                        {
                            string appDataDirectory = DorlaTorProcess.GetAppDataDirectory();
                            // The user's profile file lives in a subdirectory of the app data
                            // directory named by the SID; the service-wide state file lives in the
                            // app data directory itself.
                            string userProfilePath = FileStorage<UserProfile>.ForDirectory(Path.Combine(appDataDirectory, userSid.Value)).OutputFilePath;
                            // If the state file has no ProtectedSdpSession property, the cast
                            // gives null, and null is written to both the file and the in-memory
                            // profile.
                            string protectedSdpSession = (string)JObject.Parse(File.ReadAllText(FileStorage<ServiceContextState>.ForDirectory(appDataDirectory).OutputFilePath))["ProtectedSdpSession"];
                            JObject userProfileJson = JObject.Parse(File.ReadAllText(userProfilePath));
                            userProfileJson["ProtectedSdpSession"] = protectedSdpSession;
                            _hostEvents.Yw0j8jbY03q().ProtectedSdpSession = protectedSdpSession;
                            string updatedJson = userProfileJson.ToString();
                            File.WriteAllText(userProfilePath, updatedJson);
                            Logger.Info("Updating tokens from serviceStorage storage into user storage completed successfully!!");
                        }
                        finally
                        {
                            Logger.Info("Removing tokens hotfix flag");
                            // The inner finally deletes the key even when reading or writing the
                            // files failed, so a failed copy is not tried again; false means a
                            // missing key is not an error.
                            Registry.LocalMachine.DeleteSubKey("SOFTWARE\\" + DorlaTorProcess.ProductName + "_tmp", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the copy or the delete is logged, and AutoLoginWithSid
                        // goes on with whatever session the profile holds.
                        Logger.Error(ex, "Unexpected exception when applying tokens hotfix");
                    }
                    break;
                default:
                    Logger.Warn($"Unexpected value for tokens hotfix flag: {hotfixFlag}. Hotfix will not be applied.");
                    return;
            }
        }

        /// <summary>
        /// Refreshes the SWG fields and, unless the status is Idle, the DPC result, then returns
        /// the shared _loginState instance itself. WF_State and MP_State are both filled from
        /// GetSwgState. After sign-out, DpcCheckSucceeded keeps its last value.
        /// </summary>
        public Task<LoginState> GetLoginStatus()
        {
            _loginState.SwgEnabled = _deviceContext?.IsSwgEnabled ?? false;
            _loginState.WF_State = _swgManager?.GetSwgState().ToString();
            _loginState.MP_State = _swgManager?.GetSwgState().ToString();
            if (_loginState.Status != LoginStatus.Idle)
            {
                _loginState.DpcCheckSucceeded = _deviceContext?.DpcCheckSucceeded;
            }

            return Task.FromResult(_loginState);
        }

        /// <summary>
        /// Provider errors are logged at debug level and never reach the caller; the returned task
        /// is already completed.
        /// </summary>
        public Task UpdateIdleTimeAsync(TimeSpan idleTime)
        {
            try
            {
                _idleTimeProvider.Tv9jaEtjgvI(idleTime);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Failed to update idle time in provider");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Every progress step sets SigningIn and raises the full notification, so the SigningIn
        /// branch of RaiseLoginStatusChanged runs once per step, not once per login.
        /// </summary>
        private void ReportLoginProgress(ProgressMessageKeys key)
        {
            _loginState.Status = LoginStatus.SigningIn;
            _loginState.ProgressMessage = NotificationResourceHelper.ToResourceKey(key);
            RaiseLoginStatusChanged(_loginState);
        }

        /// <summary>
        /// SigningOut has no branch of its own in RaiseLoginStatusChanged, so these steps only
        /// notify listeners.
        /// </summary>
        private void ReportLogoutProgress(ProgressMessageKeys key)
        {
            _loginState.Status = LoginStatus.SigningOut;
            _loginState.ProgressMessage = NotificationResourceHelper.ToResourceKey(key);
            RaiseLoginStatusChanged(_loginState);
        }

        /// <summary>
        /// Registers the device certificate with retries and reports start and end events. Errors
        /// without an HTTP status count as network problems and are retried every 5 seconds with no
        /// limit. Errors with an HTTP status are retried three times: the counter goes from 0 to 3
        /// over the first three such failures, and the fourth one reports the failed event and
        /// throws SdpChannelCertRegException. A cancelled token ends the loop with an
        /// OperationCanceledException, thrown at the top of the loop or from the delay.
        /// </summary>
        private async Task<CertificateUpdateResult> CheckAndGenerateCertificates(string tenantId, CancellationToken cancellationToken)
        {
            _eventReporter.ReportEvent(ReportingEvent.BuildLoginDeviceRegisterStartEvent(DateTime.UtcNow));
            int retries = 0;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = _deviceContext.CheckAndGenerateCertificates(tenantId);
                    _eventReporter.ReportEvent(ReportingEvent.BuildLoginDeviceRegisterEndEvent(DateTime.UtcNow));
                    return result;
                }
                catch (Exception ex)
                {
                    var certRegException = new SdpChannelCertRegException(ex);
                    if (!certRegException.HttpStatus.HasValue)
                    {
                        Logger.Warn("Register device certificate failed due to network problems, retrying");
                    }
                    else
                    {
                        if (retries >= 3)
                        {
                            Logger.Warn("Failed to register device certificate after maximum retries. Signing out...");
                            _eventReporter.ReportEvent(ReportingEvent.BuildLoginDeviceRegisterFailedEvent(DateTime.UtcNow));
                            throw certRegException;
                        }

                        Logger.Warn("Failed to register device certificate, retrying.");
                        retries++;
                    }
                }

                await Task.Delay(5000, cancellationToken);
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so Task.WhenAll in SetupSessionAndOpenSdpAsync waits
        /// for this but faults only on a channel error.
        /// </summary>
        private async Task ConnectToSdpV2()
        {
            Logger.Debug("LoginHub::ConnectToSdpV2");

            try
            {
                await _sdpV2Manager.vOrjUtHvJHP();
            }
            catch (Exception e)
            {
                Logger.Error(e, "LoginHub: ConnectToSdpV2 failed");
            }
        }

        /// <summary>
        /// Opens a signed-in session. If anything throws, the finally block resets the status to
        /// Idle and the type to None. Listeners are told about that reset.
        /// </summary>
        private async Task SetupSessionAndOpenSdpAsync(IUserSession userSession, Session sdpSession, string tenantId, string userName, bool cleanCertificates = false)
        {
            try
            {
                // The tenant is passed to _hostEvents.H4IAM0vlHx and written to the profile before
                // anything else, so later steps and the saved profile carry the new tenant and
                // user name.
                _hostEvents.H4IAM0vlHx(tenantId);
                _hostEvents.Yw0j8jbY03q().TenantId = tenantId;
                _hostEvents.Yw0j8jbY03q().UserName = userName;
                ReportLoginProgress(ProgressMessageKeys.PREPARING_PROFILE);

                // Integrity problems are only logged, and the login continues.
                if (!FileIntegrityValidation.ValidateFiles(out var inconsistencies))
                {
                    Logger.Warn("File integrity check failed, inconsistencies found:");
                    Logger.Warn(inconsistencies);
                }

                ReportLoginProgress(ProgressMessageKeys.CONFIGURING_DEVICE);
                Channel.Configure((DeviceContext)_deviceContext, tenantId);
                await _sdpV2Manager.Configure(tenantId);

                // True for the interactive logins and false when AutoLoginWithSid restores a saved
                // session.
                if (cleanCertificates)
                {
                    Logger.Debug("Clean certificates");
                    _deviceContext.ClearTenantCerts();
                }

                // Uses the current login's token, so CancelLogin can stop the registration
                // retries; the returned value is not used.
                await CheckAndGenerateCertificates(tenantId, _loginCts.Token);
                ReportLoginProgress(ProgressMessageKeys.OPENING_SECURE_CHANNEL);

                // An open channel is closed and waited for, and a channel that is Opening or
                // Closing is waited for, so TriggerOpen below starts a fresh open. Neither wait
                // has a timeout.
                if (Channel.State == SdpChannelState.OpenedConfigured)
                {
                    Channel.TriggerClose();
                    Channel.WaitForCloseIndefinitely(CancellationToken.None);
                }
                else if (Channel.State == SdpChannelState.Closing || Channel.State == SdpChannelState.Opening)
                {
                    Channel.WaitForCloseIndefinitely(CancellationToken.None);
                }

                Channel.TriggerOpen(null);
                // The channel open and the SDP v2 connect run at the same time; since
                // ConnectToSdpV2 swallows its errors, only a channel error faults this await.
                await Task.WhenAll(ConnectToSdpV2(), Channel.WhenOpenedOrError(CancellationToken.None));
                await SdpChannelWaitHelper.N5QUXaWchv(Channel);
                // A failed security check throws here, so the session is never saved and quick
                // login is not enabled for it.
                await PerformSecurityCheckAsync();

                // The device context's current session, whether refreshed or new, is encrypted and
                // saved, and QuickLoginEnabled true is what lets AutoLoginWithSid restore it next
                // time. _hostEvents.C78j8MpJ6nH is then called twice, with different first
                // arguments, around the SignedInAtLeastOnce flag.
                _hostEvents.Yw0j8jbY03q().ProtectedSdpSession = StringProtection.Protect(_deviceContext.SdpSession.ToString());
                _hostEvents.Yw0j8jbY03q().QuickLoginEnabled = true;
                _hostEvents.C78j8MpJ6nH(false, false);
                if (!_hostEvents.Yw0j8jbY03q().SignedInAtLeastOnce)
                {
                    _hostEvents.Yw0j8jbY03q().SignedInAtLeastOnce = true;
                }
                _hostEvents.C78j8MpJ6nH(true, false);
                _deviceContext.CurrentUserSession = userSession;

                try
                {
                    // A static workspace that belongs to another tenant is deleted; failures are
                    // logged and do not stop the login.
                    if (DorlaTorProcess.GetStaticWorkspace() != _hostEvents.Yw0j8jbY03q().TenantId)
                    {
                        DorlaTorProcess.DeleteStaticWorkspace();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Delete static workspace failed. Exception:" + ex.Message);
                }

                Logger.Info("Login succeded. Current user sid: {0}, Ip:{1}, Country Code: {2}, Region: {3}", userSession.aS2Je2yJIW(), "Unknown", _deviceContext.CountryCode, _deviceContext.TimeZone);
                BasicLogger.Info("LOGIN", 7, "Login Finished successfully");

                // From here on the status is SignedIn, so the finally below no longer resets the
                // state, even if a later step throws.
                _loginState.Status = LoginStatus.SignedIn;
                _loginState.TenantId = _hostEvents.Yw0j8jbY03q().TenantId;
                _loginState.UserName = _hostEvents.Yw0j8jbY03q().UserName;
                _loginState.ProgressMessage = string.Empty;
                _loginState.Sid = userSession.aS2Je2yJIW();
                RaiseLoginStatusChanged(_loginState);

                try
                {
                    // Wi-Fi security is on only when automatic Wi-Fi security is on and always-on
                    // is off; any exception, including one thrown while reading those values,
                    // turns it off.
                    _wifiSecurityService.aW8hcOFKiE(_hostEvents.Yw0j8jbY03q().AutoWifiSecurity.Value && !_hostEvents.Yw0j8jbY03q().AlwaysOnEnabled.Value);
                }
                catch (Exception ex)
                {
                    _wifiSecurityService.aW8hcOFKiE(false);
                    Logger.Error(ex, "Error setting wifi service state after login");
                }

                // For a Windows-credentials sign-in, OnSessionStarting is not called; only
                // services that also implement ILoginSessionHandler get JcAgj6l2sy. OfType also
                // skips null entries.
                if (_loginState.LoginType != LoginType.SignInWithWindowsCredentials)
                {
                    ForEachSessionAware(sessionAware => sessionAware.OnSessionStarting(userSession));
                }
                else
                {
                    foreach (var sessionAware in _sessionAwareServices.OfType<IUserSessionAware>())
                    {
                        if (sessionAware is ILoginSessionHandler loginSessionHandler)
                        {
                            loginSessionHandler.JcAgj6l2sy(userSession);
                        }
                    }
                }

                // Every service then gets OnSessionStarted after the starting step, whichever
                // branch ran.
                ForEachSessionAware(sessionAware => sessionAware.OnSessionStarted(userSession));
                // The tenant orchestrator's stQbwTDFLa runs after all session-aware services have
                // started.
                _tenantOrchestrator.stQbwTDFLa();

                try
                {
                    // Troubleshooting overrides win over the profile's sign-out-on-idle settings,
                    // the same rule UpdateIdleMonitoringSettings applies.
                    if (Troubleshooting.IsEnabled())
                    {
                        _idleMonitor.tOvjRfkokkb(Troubleshooting.IdleMonitoringEnabled());
                        _idleMonitor.WFWjRh4rfmD(Troubleshooting.IdleTimeoutMinutes());
                    }
                    else
                    {
                        _idleMonitor.tOvjRfkokkb(_hostEvents.Yw0j8jbY03q().SignOutOnIdle.SignOutOnIdleEnabled);
                        _idleMonitor.WFWjRh4rfmD(_hostEvents.Yw0j8jbY03q().SignOutOnIdle.IdleTimeoutMinutes);
                    }

                    // A failure to start the idle monitor does not undo the sign-in; the error is
                    // only logged.
                    await _idleMonitor.QffjRWqWGwj();
                    Logger.Info($"Idle monitoring service started successfully: IsEnabled={_idleMonitor.L7pjRaK3Zkd()}, IdleTimeoutMinutes={_idleMonitor.XMZjR0HinFY()}");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to start idle monitoring service");
                }
            }
            finally
            {
                // The status is SignedIn only when the assignment above was reached, so exceptions
                // from certificate registration, the channel open, the security check or a
                // cancellation all end in the reset.
                if (_loginState.Status != LoginStatus.SignedIn)
                {
                    _loginState.Status = LoginStatus.Idle;
                    _loginState.LoginType = LoginType.None;
                    RaiseLoginStatusChanged(_loginState);
                }
            }
        }

        /// <summary>
        /// Has three outcomes. For the sign-in types accepted by
        /// IsSecurityCheckNotNeededForSpecificSignIn it sets NotRequired and tells the UI. When the
        /// device does not require checks it sets NotRequired without a UI notice. Otherwise it
        /// awaits ocdHc8FTit and acts on the status from KVNHgyEbiA.
        /// </summary>
        public async Task PerformSecurityCheckAsync()
        {
            if (await IsSecurityCheckNotNeededForSpecificSignIn())
            {
                UiCallbacks?.OnSecurityCheckStatusChanged(SecurityCheckStatus.NotRequired);
                Logger.Debug("DPC check not required for Login With Implicit Token");
                SecurityCheckService.FhFHedDxFs(SecurityCheckStatus.NotRequired);
                return;
            }

            if (!_deviceContext.RequireSecurityChecks)
            {
                Logger.Debug("DPC check not required Security Checks configured as disable");
                SecurityCheckService.FhFHedDxFs(SecurityCheckStatus.NotRequired);
                return;
            }

            ReportLoginProgress(ProgressMessageKeys.RUNNING_SECURITY_CHECKS);
            Logger.Debug("Detected security checks running, waiting for completion...");
            await SecurityCheckService.ocdHc8FTit(CancellationToken.None);

            // Passed reports progress. Failed closes the channel, resets the status to None and
            // throws SecurityCheckException built from WURHuehvuE(), which the login methods turn
            // into a plain failure. Any other status falls through, and the login goes on.
            switch (SecurityCheckService.KVNHgyEbiA())
            {
                case SecurityCheckStatus.Passed:
                    ReportLoginProgress(ProgressMessageKeys.SECURITY_CHECKS_PASSED);
                    break;
                case SecurityCheckStatus.Failed:
                    Channel.TriggerClose();
                    SecurityCheckService.FhFHedDxFs(SecurityCheckStatus.None);
                    throw new SecurityCheckException(SecurityCheckService.WURHuehvuE());
            }
        }

        /// <summary>
        /// Event subscribers are told first, then ILoginSvcCallback. SigningIn calls
        /// cx9j8aTTNRW(false); Idle calls cx9j8aTTNRW(true) and then the session keeper's
        /// yA1jLAaJ4vK; SignedIn and SigningOut only notify. Idle is raised both by SignOutAsync
        /// and by a failed SetupSessionAndOpenSdpAsync.
        /// </summary>
        private void RaiseLoginStatusChanged(LoginState state)
        {
            LoginStatusChanged?.Invoke(state);
            _loginCallback.OnLoginStatusChanged(state);

            if (state.Status == LoginStatus.SigningIn)
            {
                Logger.Info("User logged in");
                _sdpV2Manager.cx9j8aTTNRW(false);
            }

            if (state.Status == LoginStatus.Idle)
            {
                Logger.Info("User logged out");
                _sdpV2Manager.cx9j8aTTNRW(true);
                _sessionKeeper.yA1jLAaJ4vK();
            }
        }

        /// <summary>
        /// Turns a saved session string into a usable session, or null. A session without a refresh
        /// token is returned as it is while its TCP token has not expired. With a refresh token
        /// that has not expired, the tokens are refreshed, and network failures are retried every 5
        /// seconds. Any other HTTP failure, an expired refresh token, a cancellation or any other
        /// exception (which is logged) gives null, so callers never get an exception from this
        /// method.
        /// </summary>
        private async Task<Session> RestoreSdpSessionAsync(SmbWebApiClient smbApiClient, string previousSdpSession, SecurityIdentifier userSid, CancellationToken cancellationToken)
        {
            try
            {
                if (previousSdpSession != null)
                {
                    var session = Session.Parse(previousSdpSession);

                    if (session.HasNoRefreshToken())
                    {
                        return (!session.HasTcpTokenExpired()) ? session : null;
                    }

                    // Reported only for sessions that have a refresh token.
                    ReportLoginProgress(ProgressMessageKeys.RESTORING_VPN);

                    if (!session.HasRefreshTokenExpired())
                    {
                        while (!cancellationToken.IsCancellationRequested)
                        {
                            try
                            {
                                return smbApiClient.RefreshTokens(session, true);
                            }
                            catch (HttpClientException ex)
                            {
                                if (!ex.NetworkIssue)
                                {
                                    return null;
                                }
                                Logger.Info("Refreshing authentication tokens failed due to network problems, retrying in 5 seconds...");

                                await Task.Delay(5000, cancellationToken); // Wait before retrying
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error restoring session");
            }

            return null;
        }

        /// <summary>
        /// Throws instead of returning null; the login methods turn that exception into a failure
        /// result.
        /// </summary>
        public IUserSession CreateUserSessionAndLoadProfile(int clientPid)
        {
            SecurityIdentifier sid = GetClientProcessSid(clientPid);
            IUserSession result = CreateUserSession(sid);

            if (result == null)
            {
                throw new Exception($"Cannot create user session for pid {clientPid}");
            }

            return result;
        }

        /// <summary>
        /// The SID is stored in _loginState.Sid before the host accepts the session. When
        /// YFJA3v325E returns false, the method returns null and o3qA1Ap9f1 is not called.
        /// </summary>
        private IUserSession CreateUserSession(SecurityIdentifier sid)
        {
            var userSession = new IUserSession(sid.Value);
            _loginState.Sid = sid.Value;
            if (!_hostEvents.YFJA3v325E(userSession))
                return null;
            _hostEvents.o3qA1Ap9f1(false);
            return userSession;
        }

        /// <summary>
        /// Process.GetProcessById throws ArgumentException for a process that is not running; a
        /// null SID is reported with the process name and pid.
        /// </summary>
        private static SecurityIdentifier GetClientProcessSid(int clientPid)
        {
            Process byId = Process.GetProcessById(clientPid);
            var sidIdentifier = byId.OwnerSid();
            if (sidIdentifier.IsNullSid())
            {
                throw new InvalidOperationException($"Failed to determine SID for process {byId.ProcessName} (pid:{clientPid})");
            }

            return sidIdentifier;
        }

        /// <summary>
        /// Holds _loginLock for the whole sign-out; keepSession false clears the saved
        /// authentication data.
        /// </summary>
        public async Task Logout(LogoutNotification logoutNotification)
        {
            try
            {
                await _loginLock.WaitAsync("Logout");
                await SignOutAsync(logoutNotification, false);
            }
            finally
            {
                _loginLock.Release("Logout");
            }
        }

        /// <summary>
        /// When the status is already Idle, only the UI is told. Otherwise it tears down in this
        /// order: idle monitoring, channel close, SWG shutdown when inactive, session id and
        /// auto-sign-in flag, UI termination, trackers, then device logout and auth data unless
        /// keepSession is set. After that come the profile save, OnSessionEnded, the channel, the
        /// security check state, the trusted networks and the web API user, and finally the Idle
        /// state and the UI notice. keepSession true leaves QuickLoginEnabled and the saved session
        /// in the profile.
        /// </summary>
        private async Task SignOutAsync(LogoutNotification logoutNotification, bool keepSession = false)
        {
            UiCallbacks?.OnSignOutStart();

            if (_loginState.Status == LoginStatus.Idle)
            {
                UiCallbacks?.OnSignOut(logoutNotification);
                return;
            }
            ReportLogoutProgress(ProgressMessageKeys.REACHABLE_DEVICE_PROFILE);

            BasicLogger.StartFlow("LOGOUT");
            BasicLogger.Info("LOGOUT", 1, "Logout (" + logoutNotification?.Message + ")");
            BasicLogger.FinishFlow("LOGOUT");

            // Stop idle monitoring when logging out
            try
            {
                await _idleMonitor.MP6jRlNwowd();
                Logger.Info("Idle monitoring service stopped successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to stop idle monitoring service");
            }

            Channel.TriggerWaitClose();

            // The SWG manager is shut down only when IsActive has been set to false.
            if (!IsActive) await (_swgManager?.ShutdownAsync());

            _hostEvents.Yw0j8jbY03q().SessionId = null;

            // Set so AutoLoginWithSid does not restore the saved session after this sign-out.
            _deviceContext.CancelAutoSignIn = true;
            ReportLogoutProgress(ProgressMessageKeys.AUTHENTICATION_SAVED);
            await UiLauncher.Terminate("Sign out");
            // The trackers are reset here and again after the profile is saved.
            _sessionTracker.gMNPfjvcVA();
            _connectionTracker.MWbIg614qI();

            ReportLogoutProgress(ProgressMessageKeys.DISCONNECTED_FROM_VPN);
            // True when called from CancelLogin, which keeps the saved session data; false logs
            // the device out and clears that data.
            if (!keepSession)
                await LogoutFromWebApiAndClearAuthData(_hostEvents.Yw0j8jbY03q());

            ReportLogoutProgress(ProgressMessageKeys.DISCONNECTED_FROM_DEVICE);
            _hostEvents.C78j8MpJ6nH(true, false);
            _sessionTracker.gMNPfjvcVA();
            _connectionTracker.MWbIg614qI();

            // The session is read before it is cleared, so OnSessionEnded receives the user whose
            // session is ending.
            var session = _deviceContext.CurrentUserSession;
            ForEachSessionAware(sessionAware => sessionAware.OnSessionEnded(session));
            _deviceContext.CurrentUserSession = null;
            Channel.TriggerClose();
            SecurityCheckService.W7EHpZQMVk();
            _trustedNetworkManager.HMj9qJ87jh(false);
            _trustedNetworkManager.Ul9wpV5pMs(Array.Empty<TrustedWiredNetworkSetting>());
            WebApi.CurrentUser = new UnauthenticatedUser();

            _loginState.Status = LoginStatus.Idle;
            // Tenant and user name are copied from the profile after the auth data step instead of
            // being blanked.
            _loginState.TenantId = _hostEvents.Yw0j8jbY03q().TenantId;
            _loginState.UserName = _hostEvents.Yw0j8jbY03q().UserName;
            _loginState.ProgressMessage = string.Empty;
            _loginState.Sid = string.Empty;
            _loginState.LoginType = LoginType.None;

            // Through RaiseLoginStatusChanged, Idle passes true to cx9j8aTTNRW and calls the
            // session keeper before the UI receives OnSignOut.
            RaiseLoginStatusChanged(_loginState);
            UiCallbacks?.OnSignOut(logoutNotification);
        }

        /// <summary>
        /// Runs on the thread pool. The device logout and the clearing of auth data have separate
        /// try blocks, so the data is cleared even when logout fails, and the returned task does
        /// not fault on their exceptions. QuickLoginEnabled false keeps AutoLoginWithSid from
        /// restoring the profile's session.
        /// </summary>
        private Task LogoutFromWebApiAndClearAuthData(UserProfile loginProfile)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (!_deviceContext.LogoutDevice())
                    {
                        Logger.Warn("Failed to logout");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error logging out");
                }

                try
                {
                    loginProfile.QuickLoginEnabled = false;
                    loginProfile.ClearAuthData();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error clearing login info");
                }
            });
        }

        /// <summary>
        /// Each service runs in its own try, so a failing service is logged and the rest still run,
        /// in the order fixed by the constructor's ToList.
        /// </summary>
        private void ForEachSessionAware(Action<IUserSessionAware> action)
        {
            foreach (IUserSessionAware userSessionAware in _sessionAwareServices)
            {
                try
                {
                    action(userSessionAware);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unexpected exception in one of userSessionAware actions");
                }
            }
        }

        /// <summary>
        /// Logs the exception and maps it to a user-facing error. An SdpChannelEventException whose
        /// event message is a sign-out condition gets that condition's notification. Certificate
        /// registration failures, server certificate failures and integrity failures get their own
        /// messages. HTTP errors and everything else, such as a cancelled login, get the generic
        /// login-failed message.
        /// </summary>
        private LoginCallResult LoginCallResultFromException(Exception exception)
        {
            Logger.Error(exception, "Login failed.");

            ILoginError error;
            if (exception is SdpChannelEventException ex)
            {
                if (SdpSignoutConditions.CausesSignOut(ex.EventMessage, out SdpSignoutConditionNotification notification))
                {
                    error = notification;
                }
                else
                {
                    error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LOGIN_FAILED_TITLE, NotificationMessageKeys.LOGIN_FAILED_MESSAGE);
                }
            }
            else if (exception is SdpChannelCertRegException)
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LOGIN_FAILED_TITLE, NotificationMessageKeys.BACKGROUND_CERTIFICATES_PROBLEM);
            }
            else if (exception is SdpChannelServerCertificateException)
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.BACKGROUND_CERTIFICATES_PARSE_ERROR, NotificationMessageKeys.BACKGROUND_CERTIFICATES_PARSE_ERROR);
            }
            else if (exception is HttpClientException)
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LOGIN_FAILED_TITLE, NotificationMessageKeys.LOGIN_FAILED_MESSAGE);
            }
            else if (exception is IntegrityCheckException)
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.INTEGRITY_CHECK_FAILED_TITLE, NotificationMessageKeys.INTEGRITY_CHECK_FAILED_MESSAGE);
            }
            else
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LOGIN_FAILED_TITLE, NotificationMessageKeys.LOGIN_FAILED_MESSAGE);
            }

            return LoginCallResultFromError(error);
        }

        /// <summary>
        /// Removes the idle and profile handlers, releases _loginLock once and disposes the current
        /// token source; errors are logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_idleMonitor != null) _idleMonitor.L9rjRuLepQp(OnIdleStateChanged);
                if (_hostEvents != null) _hostEvents.f84AGqpHgm(OnProfileChanged);
                _loginLock?.Release("Dispose");
                _loginCts?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during LoginSvc disposal");
            }
        }

        /// <summary>
        /// With no error the UI gets a failure without a message; the auto-login fallback and the
        /// empty-token case use this.
        /// </summary>
        private LoginCallResult LoginCallResultFromError(ILoginError error = null)
        {
            return new LoginCallResult { LoginSucceeded = false, Error = error };
        }

        /// <summary>
        /// NewSdpChannelOpened true marks a full setup, in contrast to the result AutoLoginWithSid
        /// returns for a user who is already signed in.
        /// </summary>
        private LoginCallResult LoginCallResultFromSuccess()
        {
            return new LoginCallResult() { LoginSucceeded = true, NewSdpChannelOpened = true };
        }

        /// <summary>
        /// Stops and starts the monitor with the same calls SignOutAsync and
        /// SetupSessionAndOpenSdpAsync use, so the values set by UpdateIdleMonitoringSettings take
        /// effect; failures are logged.
        /// </summary>
        private async Task RestartIdleMonitoringAsync()
        {
            try
            {
                // Restart idle monitoring with new settings
                await _idleMonitor.MP6jRlNwowd();
                await _idleMonitor.QffjRWqWGwj();
                Logger.Info("Idle monitoring service restarted with new settings");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to restart idle monitoring service with new settings");
            }
        }
    }
}
