/*
 * Runs sign-in and sign-out for the Windows user behind a calling process, and keeps one cached
 * LoginState that these flows update and broadcast. The login entry points (token, browser
 * implicit token, API-key implicit token, and automatic login by the caller's SID) all wait on one
 * semaphore. Under DpcProvider's token lock they create or restore an SDP session, then, apart
 * from the pre-login restore path, finish in AfterLogin. AfterLogin switches tenant, registers
 * certificates, opens the channel, runs security checks, persists the session and notifies
 * session-aware services. SignOut undoes those steps, and a per-attempt cancellation token source
 * guarded by its own lock lets CancelLogin stop a login or undo one that already finished.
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
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using SdpChannelRecovery;
using sdpv2.api.constants;

namespace LoginServices {
    /// <summary>
    /// Hub that all calls into LoginSvc service runs on.
    /// </summary>
    public class LoginHub :
        SdpServiceBase,
        ILoginSvc,
        ILoginSessionHandler
    {
        public static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private readonly EventReporter _eventReportingManager;
        private readonly IEnumerable<IUserSessionAware> _userSessionAwareServices;
        /// <summary>
        /// Serializes Login, LoginWithImplicitToken, ImplicitLogin, AutoLoginWithSid, Logout and
        /// CancelLogin so only one of them changes session state at a time. SignOut does not take
        /// it itself; its callers in this class (Logout, CancelLogin, AutoLoginWithSid) already
        /// hold it when they call it.
        /// </summary>
        private readonly LoggingSemaphoreLock _loginLogoutSemaphore = new LoggingSemaphoreLock() {
            LogOnlyContention = false
        };
        private readonly IConnectionStateProvider _swgService;
        private readonly IPathManager _pathManager;
        private readonly ITunnelManager _tunnelManager;
        private readonly SwgConfigManager _swgConfigManager;
        private readonly UserConfigManager _userConfigManager;
        private readonly GlobalConfigManager _globalConfigManager;
        private readonly IDeviceTrustChecker _deviceTrustChecker;
        private readonly ITrustedNetworkSettings _trustedNetworkSettings;
        private readonly ILoginSvcCallback _loginCallback;
        private readonly IEventReportingSvc _reportingService;
        private readonly FirewallGuard _firewallGuard;
        private readonly IVpnProcessController _vpnProcessController;
        private readonly CallbackHolder<ISvcToUiCallbacks> _callbacks;
        public event Action<LoginState> LoginStatusChanged;
        /// <summary>
        /// One LoginState object that the login and logout flows change in place and then pass to
        /// listeners. GetLoginStatus returns this same instance rather than a copy, so holders of
        /// it see later changes.
        /// </summary>
        private LoginState _cachedLoginState;
        private IAutoLogoutService _autoLogoutService;
        private readonly ITenantChangeDetector _tenantChangeDetector;
        /// <summary>
        /// Token source for the login now running. It is replaced at the start of each attempt and
        /// set to null when the attempt ends. Assignments happen under _cancellationTokenLock,
        /// while the login flows read its Token directly while they hold the semaphore.
        /// </summary>
        private CancellationTokenSource _loginCancellationTokenSource;
        private readonly object _cancellationTokenLock;
        /// <summary>
        /// Starts true in the constructor; when it is false, SignOut also resets the SWG service
        /// before continuing.
        /// </summary>
        private bool _isConnected;
        private readonly ISecurityCheckState _securityCheckState;
        private readonly IIdleMonitor _idleMonitorService;
        private readonly IIdleTimeProvider _idleTimeProvider;
        private readonly IPreLoginSessionStore _preLoginSessionStore;
        /// <summary>
        /// Mirror of the switch-users feature flag, seeded in the constructor and kept current by
        /// UpdateIsSwitchUserEnabled; AutoLoginWithSid reads it before reassigning the device to
        /// another Windows user.
        /// </summary>
        private bool _isSwitchUserEnabled;

        private IVpnProcessController Launcher()
        {
            return _vpnProcessController;
        }

        private CallbackHolder<ISvcToUiCallbacks> CallbacksHolder()
        {
            return _callbacks;
        }

        /// <summary>
        /// Resolves to null when the holder is null or has no callbacks registered, which is why
        /// every call site uses ?. and a missing UI is simply skipped.
        /// </summary>
        private ISvcToUiCallbacks UiCallbacks()
        {
            return CallbacksHolder()?.GetCallbacks();
        }

        public bool GetIsConnected()
        {
            return _isConnected;
        }

        public void SetIsConnected(bool isConnected)
        {
            _isConnected = isConnected;
        }

        public ISecurityCheckState GetSecurityCheckState()
        {
            return _securityCheckState;
        }

        public LoginType GetLoginType()
        {
            // Reads the type from the shared cached state, so the value reflects whichever flow
            // last wrote it, including the resets to UserLogin made by failed logins.
            return _cachedLoginState.LoginType;
        }

        public void SetLoginType(LoginType loginType)
        {
            _cachedLoginState.LoginType = loginType;
        }

        public bool IsSwitchUserEnabled()
        {
            return _isSwitchUserEnabled;
        }

        private void SetIsSwitchUserEnabled(bool isSwitchUserEnabled)
        {
            _isSwitchUserEnabled = isSwitchUserEnabled;
        }
        
        /// <summary>
        /// Takes every collaborator by injection and wires this hub to idle-state, UI-callback,
        /// profile and feature-flag change notifications; after construction the hub reports
        /// LoggedOut until a login flow succeeds.
        /// </summary>
        public LoginHub(
            SdpChannel sdpChannel,
            SdpSessionLoader connectionManager,
            IDeviceSession session,
            ISecurityCheckState securityCheckState,
            IConnectionStateProvider swg,
            IVpnProcessController vpnProcessController,
            IPathManager pathManager,
            ITunnelManager tunnelManager,
            CallbackHolder<ISvcToUiCallbacks> callbacks,
            ClientSession alwaysOnEventLog,
            IEnumerable<IUserSessionAware> userSessionAwareServices,
            ITrustedNetworkSettings trustedNetworkSettings,
            ILoginSvcCallback loginCallback,
            SwgConfigManager swgConfigManager,
            UserConfigManager userConfigManager,
            GlobalConfigManager globalConfigManager, 
            IDeviceTrustChecker deviceTrustChecker,
            IEventReportingSvc reportingService,
            FirewallGuard firewallGuard,
            IAutoLogoutService autoLogoutService,
            ITenantChangeDetector tenantChangeDetector,
            IIdleMonitor idleMonitorService,
            IIdleTimeProvider idleTimeProvider,
            EventReporter eventReportingManager,
            IPreLoginSessionStore preLoginSessionStore)
            : base(sdpChannel, connectionManager, session, alwaysOnEventLog)
        {
            // A source exists before any login runs, so AfterLogin always has a token to read and
            // a CancelLogin issued before the first attempt cancels this unused source rather than
            // hitting null.
            _loginCancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenLock = new object();
            _isConnected = true;
            
            _securityCheckState = securityCheckState;
            _swgService = swg;
            _pathManager = pathManager;
            _tunnelManager = tunnelManager;
            _vpnProcessController = vpnProcessController;
            _callbacks = callbacks;
            // ToList copies the injected sequence once, so RaiseMethod and the Count() in
            // NotifyPreLoginSessionStartedAsync enumerate the same fixed set of services each
            // time.
            _userSessionAwareServices = userSessionAwareServices.ToList();
            _trustedNetworkSettings = trustedNetworkSettings;
            _loginCallback = loginCallback;
            _globalConfigManager = globalConfigManager;
            _userConfigManager = userConfigManager;
            _swgConfigManager = swgConfigManager;
            _deviceTrustChecker = deviceTrustChecker;
            _reportingService = reportingService;
            _firewallGuard = firewallGuard;
            _tenantChangeDetector = tenantChangeDetector;
            _idleMonitorService = idleMonitorService;
            _idleTimeProvider = idleTimeProvider;
            _eventReportingManager = eventReportingManager;
            _preLoginSessionStore = preLoginSessionStore;
            
            // The initial state takes tenant and user name from whatever profile is current; when
            // no profile is loaded both stay null. Status starts at LoggedOut.
            _cachedLoginState = new LoginState {
                TenantId = ProfileManager.CurrentUserProfile()?.TenantId,
                UserName = ProfileManager.CurrentUserProfile()?.UserName,
                Status = LoginStatus.LoggedOut,
                ProgressMessage = string.Empty,
                Sid = string.Empty,
                LoginType = LoginType.UserLogin
            };
            
            _autoLogoutService = autoLogoutService;
            
            // Handlers are registered here and the idle and profile ones are removed in Dispose.
            _idleMonitorService.SubscribeIdleStateChanged(OnIdleStateChanged);
            CallbacksHolder().SubscribeCallbacksChanged(OnCallbacksChanged);
            ProfileManager.SubscribeProfileChanged(OnProfileChanged);

            // SubscribeToFeatureFlag returns a bool that seeds the switch-user field now and
            // registers UpdateIsSwitchUserEnabled for later changes of the same flag.
            SetIsSwitchUserEnabled(_globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.switch.users.enabled", UpdateIsSwitchUserEnabled));
        }

        /// <summary>
        /// Updates the _isSwitchUserEnabled variable when the feature flag value changes.
        /// </summary>
        private void UpdateIsSwitchUserEnabled(bool isSwitchUserEnabled)
        {
            Log.Info($"Switch user feature flag changed. New value: {isSwitchUserEnabled}");
            SetIsSwitchUserEnabled(isSwitchUserEnabled);
        }

        /// <summary>
        /// When a UI attaches or its callbacks are replaced while nobody is signed in, the new UI
        /// is sent OnSignOut(null) so it shows the signed-out screen instead of waiting for a
        /// status change that will not come.
        /// </summary>
        private void OnCallbacksChanged(object sender, EventArgs e)
        {
            if (_cachedLoginState.Status == LoginStatus.LoggedOut)
            {
                UiCallbacks()?.OnSignOut(null);
            }
        }

        /// <summary>
        /// Checks whether the current sign-in type does not need security checks.
        /// </summary>
        public Task<bool> IsSecurityCheckNotNeededForSpecificSignIn()
        {
            // SKIP SECURITY CHECKS FOR SPECIFIC LOGIN METHODS
            if (_cachedLoginState.LoginType == LoginType.LoginWithImplicitToken)
            {
                // Within this class only LoginWithImplicitToken stores this type; Login maps an
                // incoming LoginWithImplicitToken argument to UserLogin, so only the browser
                // implicit flow makes RunSecurityChecksAsync skip checks here.
                return Task.FromResult(true);
            }
            
            return Task.FromResult(false);
        }

        /// <summary>
        /// Puts the cached state back to LoggedOut after a failed pre-login restore. Sending it
        /// re-enables SDPV2 event processing and clears the saved auto-logout sessions (see
        /// SendLoginStatus). Sid and ProgressMessage become null here, whereas SignOut uses empty
        /// strings.
        /// </summary>
        private void ClearCachedLoginState()
        {
            _cachedLoginState.Status = LoginStatus.LoggedOut;
            _cachedLoginState.Sid = null;
            _cachedLoginState.ProgressMessage = null;

            SendLoginStatus(_cachedLoginState);
        }

        /// <summary>
        /// Reads the "iss" claim from a compact JWT without checking its signature. A token that is
        /// not three dot-separated parts, does not decode, or is not JSON yields null, and so does
        /// a null token, because the NullReferenceException from Split is caught by the same
        /// handler.
        /// </summary>
        internal static string ExtractIssuerFromJwt(string token)
        {
            try
            {
                var parts = token.Split('.');
                // A compact JWT is header.payload.signature; for example "aaa.bbb.ccc" gives three
                // parts and "bbb" is decoded, while a two-part or five-part string returns null.
                if (parts.Length != 3)
                {
                    return null;
                }

                // The payload segment is base64url (using '-' and '_' and no padding), so plain
                // Base64 decoding would not do.
                byte[] payloadBytes = P81JwtPayload.Base64UrlDecode(parts[1]);
                string payloadJson = Encoding.UTF8.GetString(payloadBytes);

                JObject payload = JObject.Parse(payloadJson);
                // A payload with no "iss" member gives null, which IsTrustedIssuer then rejects
                // with "Issuer URL is required".
                return payload["iss"]?.ToString();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to extract issuer from JWT token");
                return null;
            }
        }

        /// <summary>
        /// Accepts an issuer only when it parses as an absolute URI whose host equals, or is a
        /// subdomain of, one of the configured allowed environments; on rejection error holds a
        /// message that Login wraps into its failure.
        /// </summary>
        public static bool IsTrustedIssuer(string issuerUrl, out string error)
        {
            error = null;

            if (string.IsNullOrEmpty(issuerUrl))
            {
                error = "Issuer URL is required";
                return false;
            }

            try
            {
                // new Uri throws UriFormatException for relative or malformed strings such as
                // "login/path", which the catch turns into the "Invalid issuer URL format" error.
                var uri = new Uri(issuerUrl);

                var allowedDomains = ConfigurationManager.GetAllowedEnvironmentList();
                // Any one matching domain is enough; an empty allowed list rejects every issuer.
                bool isTrustedDomain = allowedDomains.Any(domain => 
                    HostMatchesDomain(uri.Host, domain));

                if (!isTrustedDomain)
                {
                    error = $"Authentication server '{uri.Host}' is not from a trusted Northwind domain";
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
        /// Case-insensitive host-to-domain match that ignores leading dots on the configured
        /// domain; a null or empty host or domain never matches.
        /// </summary>
        private static bool HostMatchesDomain(string host, string domain)
        {
            var bareDomain = domain?.TrimStart('.');
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(bareDomain))
            {
                return false;
            }

            // Tracing with domain ".example.com": bareDomain is "example.com", so host
            // "example.com" matches by equality and "login.example.com" by the "." suffix, while
            // "badexample.com" fails both tests because the suffix check requires the dot.
            return host.Equals(bareDomain, StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith("." + bareDomain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Login using username and password
        /// </summary>
        public async Task<LoginCallResult> Login(LoginArgs args)
        {
            // The login type is recorded once the semaphore is held, so it does not change the
            // type of another login or logout in progress.
            
            // A fresh token source for each attempt lets CancelLogin reach this login. The finally
            // sets it to null, unless a newer attempt replaced it, so a later cancel finds nothing to cancel.
            CancellationTokenSource loginTokenSource;
            lock (_cancellationTokenLock) {
                _loginCancellationTokenSource = loginTokenSource = new CancellationTokenSource();
            }

            BasicLogger.StartFlow("LOGIN");
            // The token source is already published before this wait, so a CancelLogin issued
            // while this attempt is still queued behind another flow still reaches it.
            await _loginLogoutSemaphore.WaitAsync(nameof(Login));

            try {
                lock (_cancellationTokenLock) {
                    // Published again after the wait because another attempt may have replaced the
                    // field while this one was queued; the finally below only clears the field if
                    // it still holds this attempt's source.
                    _loginCancellationTokenSource = loginTokenSource;
                }
                // The implicit-token type belongs to LoginWithImplicitToken only.
                _cachedLoginState.LoginType = args.loginType == LoginType.LoginWithImplicitToken ? LoginType.UserLogin : args.loginType;
                // Get session/login data
                var loginStrategy = CreateUserSessionAndLoadProfile(args.clientPid);
                // Each login gets a fresh GUID session id on the loaded profile; SignOut sets it
                // back to null.
                ProfileManager.CurrentUserProfile().SessionId = Guid.NewGuid().ToString();

                // Parse JWT token to extract tenantId, user claims
                P81JwtPayload idToken = P81JwtPayload.Parse(args.idToken);

                // Validate issuer before proceeding
                var issuer = ExtractIssuerFromJwt(args.idToken);
                // The issuer is read separately from the raw token string, and a failure here
                // returns before any session is created or DpcProvider is touched.
                if (!IsTrustedIssuer(issuer, out var validationError))
                {
                    Log.Error($"JWT issuer validation failed: {validationError}");
                    var issuerException = new UnauthorizedAccessException($"Invalid authentication server: {validationError}");

                    // UnauthorizedAccessException falls to the default arm of
                    // HandleLoginException, so the UI shows the generic contact-support login
                    // error while the detailed reason goes only to the log.
                    return HandleLoginException(issuerException);
                }

                SmbWebApiAuth smbWebApiAuth = new SmbWebApiAuth(idToken.RawJwt, idToken.TenantId);
                SmbWebApiClient smbApiClient = WebApi.NewSmbWebApiClient(_reportingService);

                ReportProgress(ProgressMessageKeys.AssignUserToDevice);

                // Create new sdp session
                Session sdpSession = null;

                // The token lock is held only around session creation and DpcProvider.Configure,
                // and the finally releases it even when the web call throws, so other token users
                // are blocked for that window only.
                DpcProvider.LockTokensForUpdate();

                try {
                    sdpSession = smbApiClient.CreateSdpSession(smbWebApiAuth);
                    DpcProvider.Configure(idToken.TenantId, sdpSession);
                }
                finally {
                    DpcProvider.UnlockTokensForUpdate();
                }

                // cleanCertificates is true, so AfterLogin removes the tenant's existing
                // certificates before generating new ones for this login.
                await AfterLogin(loginStrategy, sdpSession, idToken.TenantId, idToken.Name, true);

                // Hands the session that DpcProvider now holds to the auto-logout service only
                // after AfterLogin returned without throwing.
                _autoLogoutService.SaveSdpSession(DpcProvider.SdpSession);
                
                // On success the stored type becomes LoginWithAuth0Token, not the type passed in
                // args.
                _cachedLoginState.LoginType = LoginType.LoginWithAuth0Token;
                return NormalizeLoginOk();
            }
            catch (DpcCheckException e) {
                // Each failure path resets the type to UserLogin; AfterLogin's finally has already
                // set Status back to LoggedOut if the failure happened inside it.
                _cachedLoginState.LoginType = LoginType.UserLogin;
                
                Log.Error("DPC Check Failed, Login Cancelled Exception:" + e.Message);
                return HandleLoginException(e);
            }
            catch (SecurityCheckException e){
                _cachedLoginState.LoginType = LoginType.UserLogin;
                
                // Security check failed - return to login screen
                Log.Error("Login Failed. Security check not started. Exception:" + e.Message);
                // A failed security check returns no Error object, so the caller gets a bare
                // failure with no notification text, unlike the DPC branch above.
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception e) {
                _cachedLoginState.LoginType = LoginType.UserLogin;
                
                return HandleLoginException(e);
            }
            finally {
                _loginLogoutSemaphore.Release(nameof(Login));
                BasicLogger.FinishFlow("LOGIN");

                lock (_cancellationTokenLock) {
                    if (_loginCancellationTokenSource == loginTokenSource) {
                        _loginCancellationTokenSource = null;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieving the user's idle time from the current session
        /// </summary>
        public async Task<TimeSpan> GetIdleTimeAsync()
        {
            try
            {
                // Returns whatever idle time the provider holds, which UpdateIdleTimeAsync keeps
                // current.
                return await _idleTimeProvider.GetCurrentIdleTimeAsync();
            }
            catch (Exception e)
            {
                Log.Debug(e, "Failed to get idle time from provider");
                // On any provider failure this reports zero idle time, so callers cannot tell a
                // failure apart from a user who is active.
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Login using OAUTH flow within browser
        /// </summary>
        public async Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args)
        {
            // RunSecurityChecksAsync, reached through AfterLogin, reads this type and reports
            // security checks as NotRequired; each catch below resets it to UserLogin.
            _cachedLoginState.LoginType = LoginType.LoginWithImplicitToken;
            
            lock (_cancellationTokenLock) {
                _loginCancellationTokenSource = new CancellationTokenSource();
            }

            BasicLogger.StartFlow("LOGIN");
            await _loginLogoutSemaphore.WaitAsync(nameof(LoginWithImplicitToken));

            try {
                // Stays empty and is passed to AfterLogin as the user name, so the profile's
                // UserName is empty after this kind of login.
                string userEmail = string.Empty;

                // Get session/login data
                var loginStrategy = CreateUserSessionAndLoadProfile(args.clientPid);

                ProfileManager.CurrentUserProfile().SessionId = Guid.NewGuid().ToString();
                
                // The token and tenant both come straight from the arguments; no JWT claims are
                // parsed in this flow.
                SmbWebApiAuth smbWebApiAuth = new SmbWebApiAuth(args.idToken, args.tenantId);
                SmbWebApiClient smbApiClient = WebApi.NewSmbWebApiClient(_reportingService);
                ReportProgress(ProgressMessageKeys.AssignUserToDevice);
                Session sdpSession = null;

                DpcProvider.LockTokensForUpdate();

                try {
                    // The implicit variant of session creation is used here, as in ImplicitLogin,
                    // rather than the CreateSdpSession call that Login uses.
                    sdpSession = smbApiClient.CreateSdpSessionImplicit(smbWebApiAuth);
                    DpcProvider.Configure(args.tenantId, sdpSession);
                }
                finally {
                    DpcProvider.UnlockTokensForUpdate();
                }
                
                await AfterLogin(loginStrategy, sdpSession, args.tenantId, userEmail, true);
                // The type stays LoginWithImplicitToken after success, so later calls to
                // RunSecurityChecksAsync during this session keep skipping checks.
                return NormalizeLoginOk();
            }
            catch (DpcCheckException e) {
                _cachedLoginState.LoginType = LoginType.UserLogin;
                Log.Error("DPC Check Failed, Login Cancelled Exception:" + e.Message);
                return HandleLoginException(e);
            }
            catch (SecurityCheckException e){
                // Security check failed - return to login screen
                Log.Error("Login Failed. Security check not started. Exception:" + e.Message);
                _cachedLoginState.LoginType = LoginType.UserLogin;
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception e) {
                _cachedLoginState.LoginType = LoginType.UserLogin;
                return HandleLoginException(e);
            }
            finally {
                _loginLogoutSemaphore.Release(nameof(LoginWithImplicitToken));

                BasicLogger.FinishFlow("LOGIN");

                lock (_cancellationTokenLock) {
                    // Cleared unconditionally, unlike Login, which clears the field only when it
                    // still holds its own source.
                    _loginCancellationTokenSource = null;
                }
            }
        }

        public async Task<LoginCallResult> ImplicitLogin(LoginArgs args) {
            // Logs in with tenant id, e-mail and an API key: the key is exchanged for an implicit
            // token, after which the flow matches LoginWithImplicitToken apart from the stored
            // type.
            _cachedLoginState.LoginType = LoginType.UserPasswordImplicitLogin;
            
            lock (_cancellationTokenLock) {
                _loginCancellationTokenSource = new CancellationTokenSource();
            }

            BasicLogger.StartFlow("LOGIN");
            await _loginLogoutSemaphore.WaitAsync(nameof(ImplicitLogin));

            try {
                // Get session/login data
                var loginStrategy = CreateUserSessionAndLoadProfile(args.clientPid);
                SmbWebApiClient smbApiClient = WebApi.NewSmbWebApiClient(_reportingService);
                // The exchange runs before any progress is reported, so a rejected key leaves the
                // UI at its previous status.
                var impliciteToken = smbApiClient.ObtainImpiclitToken(args.tenantId, args.email, args.apiKey);
                if (string.IsNullOrEmpty(impliciteToken.Token))
                {
                    // An empty token returns a failure with no error object and leaves the cached
                    // type as UserPasswordImplicitLogin, because this return path bypasses the
                    // catch blocks that reset it.
                    return NormalizeLoginFailed();
                }
                SmbWebApiAuth smbWebApiAuth = new SmbWebApiAuth(impliciteToken.Token, args.tenantId);
                ReportProgress(ProgressMessageKeys.AssignUserToDevice);
                Session sdpSession = null;

                DpcProvider.LockTokensForUpdate();

                try {
                    sdpSession = smbApiClient.CreateSdpSessionImplicit(smbWebApiAuth);
                    DpcProvider.Configure(args.tenantId, sdpSession);
                }
                finally {
                    DpcProvider.UnlockTokensForUpdate();
                }
                
                // The e-mail from the arguments becomes the profile user name, and
                // cleanCertificates is true as in the other interactive logins.
                await AfterLogin(loginStrategy, sdpSession, args.tenantId, args.email, true);
                return NormalizeLoginOk();
            }
            catch (DpcCheckException e) {
                _cachedLoginState.LoginType = LoginType.UserLogin;
                Log.Error("DPC Check Failed, Login Cancelled Exception:" + e.Message);
                return HandleLoginException(e);
            }
            catch (SecurityCheckException e){
                _cachedLoginState.LoginType = LoginType.UserLogin;
                // Security check failed - return to login screen
                Log.Error("Login Failed. Security check not started. Exception:" + e.Message);
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception e) {
                _cachedLoginState.LoginType = LoginType.UserLogin;
                return HandleLoginException(e);
            }
            finally {
                _loginLogoutSemaphore.Release(nameof(ImplicitLogin));

                BasicLogger.FinishFlow("LOGIN");

                lock (_cancellationTokenLock) {
                    _loginCancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Cancels the running login's token and then waits for the semaphore, so it returns only
        /// after that login has finished; if the login still completed, the user is signed out
        /// again while the stored session is kept.
        /// </summary>
        public void CancelLogin() {
            lock (_cancellationTokenLock) {
                try {
                    if (_loginCancellationTokenSource != null) {
                        _loginCancellationTokenSource.Cancel();
                        // Setting CancelAutoSignIn stops AutoLoginWithSid from restoring the saved
                        // quick-login session on its next run.
                        DpcProvider.CancelAutoSignIn = true;
                        Log.Info("Login cancellation initiated, waiting for completion...");
                    }
                }
                catch (Exception ex) {
                    // Cancel can throw when registered callbacks throw or the source is already
                    // disposed; the error is logged and the method continues to the state check.
                    Log.Warn(ex, "login token cancellation failed");
                }
            }

            try {
                // Blocking wait, not async, so the calling thread is held until any in-flight
                // login, logout or auto login releases the semaphore.
                _loginLogoutSemaphore.Wait(nameof(CancelLogin));

                switch (_cachedLoginState.Status) {
                    case LoginStatus.LoggedOut: {
                        Log.Info($"User {DpcProvider.CurrentUserSession?.Sid} logged out");
                        break;
                    }
                    case LoginStatus.LoggedIn: {
                        Log.Info($"User {DpcProvider.CurrentUserSession?.Sid} already logged in, quitting...");
                        // Status is set to LoggingOut before SignOut is called, so SignOut runs
                        // all of its cleanup steps and then reports LoggedOut.
                        _cachedLoginState.Status = LoginStatus.LoggingOut;
                        // keepSession is true, so SignOut skips ClearLoginInfo and the stored
                        // session and QuickLoginEnabled flag survive; SignOut is awaited
                        // synchronously while the semaphore is held.
                        SignOut(null, true).GetAwaiter().GetResult();

                        break;
                    }
                    // LoggingIn or LoggingOut here means a flow ended without settling the status;
                    // it is only logged and no cleanup runs.
                    default: {
                        Log.Error($"Incorrect login state after {nameof(CancelLogin)}: {_cachedLoginState.Status}");
                        break;
                    }
                }
            }
            finally {
                _loginLogoutSemaphore.Release(nameof(CancelLogin));
            }
        }

        /// <summary>
        /// Entry point used with a process id: it records the type and user name, then resolves the
        /// process owner's SID and delegates. PID_TO_SID runs outside any try, so an unknown
        /// process or unreadable owner throws to the caller instead of producing a LoginCallResult.
        /// </summary>
        public async Task<LoginCallResult> AutoLogin(AutoLoginArgs a) {
            _cachedLoginState.LoginType = LoginType.AutoLogin;
            DpcProvider.UserName = a.userName;
            
            var userSid = PID_TO_SID(a.clientPid);
            return await AutoLoginWithSid(userSid, a.userPrincipalName);
        }

        /// <summary>
        /// Assigns this device to the user on the backend, retrying network failures every five
        /// seconds until it succeeds or the login is cancelled. Non-network HTTP errors and the
        /// cancellation exception from Task.Delay propagate to AutoLoginWithSid's catch blocks.
        /// </summary>
        private async Task AssignUserToDeviceWithRetryAsync(SmbWebApiClient smbApiClient, string userSid, string userEmail, string tenantId) {
            Log.Info($"AssignUserToDeviceWithRetryAsync called with userSid: {userSid}, userEmail: {userEmail}, tenantid: {tenantId}");

            // With no user principal name, a local e-mail is built from the tenant id so the
            // assignment call still has an address.
            if (string.IsNullOrWhiteSpace(userEmail)) {
                userEmail = DpcProvider.BuildLocalUserEmail(tenantId);
                Log.Warn("User principal name is empty, using local email " + userEmail + " instead.");
            }

            while (true)
            {
                try
                {
                    string deviceId = DpcProvider.InstallationId;
                    Log.Info($"CurrentUserProfile.TenantId: {tenantId} deviceId: {deviceId}");
                    
                    var activationData = new ActivationData {
                        Email = userEmail
                    };
                    // The call takes the current login's cancellation token, so CancelLogin aborts
                    // both this request and the retry wait below.
                    var response = await smbApiClient.AssignUserToDeviceAsync(tenantId, deviceId, activationData, _loginCancellationTokenSource.Token);
                    Log.Info($"AssignUserToDeviceAsync completed successfully with userId: {response.UserId}");

                    // The session user SID is recorded only after the backend accepted the
                    // assignment, which lets a later auto login for the same SID skip this call.
                    DpcProvider.SetSessionUserSid(userSid);
                    break;
                }
                catch (HttpClientException ex) when (ex.NetworkIssue)
                {
                    Log.Warn("AssignUserToDevice failed due to network problems, retrying...");
                    // Only failures flagged as NetworkIssue are retried, with no retry limit;
                    // other HttpClientExceptions leave the loop by propagating.
                    await Task.Delay(5000, _loginCancellationTokenSource.Token);
                }
            }
        }

        /// <summary>
        /// Only logs the transition; acting on idle time is left to the idle monitor service and
        /// the auto-logout service.
        /// </summary>
        private void OnIdleStateChanged(object sender, IdleStateChangedEventArgs e) {
            try {
                Log.Info($"Idle state changed: IsIdle={e.IsIdle}, Duration={e.Duration.TotalMinutes:F1} minutes");
            }
            catch (Exception ex) {
                Log.Error(ex, "Error handling idle state change");
            }
        }
        
        /// <summary>
        /// Update the idle monitoring service when the profile is changed
        /// </summary>
        private void OnProfileChanged(object sender, EventArgs e)
        {
            try
            {
               // Any error is logged and swallowed so a profile-changed event never throws back
               // into ProfileManager.
               UpdateIdleMonitoringSettingsIfNeeded();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating idle monitoring settings after profile change");
            }
        }

        /// <summary>
        /// Pushes the idle sign-out settings from the current profile, or from troubleshooting
        /// overrides, into the idle monitor, and restarts it only when the enabled flag or timeout
        /// actually changed. Nothing happens unless the user is logged in and the profile has
        /// SignOutOnIdle settings.
        /// </summary>
        private void UpdateIdleMonitoringSettingsIfNeeded()
        {
            // Monitoring only works while user is logged in
            if (_cachedLoginState.Status != LoginStatus.LoggedIn ||
                ProfileManager.CurrentUserProfile()?.SignOutOnIdle == null)
            {
                return;
            }
            
            try
            {
                bool currentEnabled;
                int currentTimeoutMinutes;

                // Troubleshooting values take precedence over the profile, the same rule
                // AfterLogin uses when it first starts monitoring.
                if (Troubleshooting.IsEnabled())
                {
                    currentEnabled = Troubleshooting.IdleMonitoringEnabled();
                    currentTimeoutMinutes = Troubleshooting.IdleTimeoutMinutes();
                }
                else
                {
                    currentEnabled = ProfileManager.CurrentUserProfile().SignOutOnIdle.SignOutOnIdleEnabled;
                    currentTimeoutMinutes = ProfileManager.CurrentUserProfile().SignOutOnIdle.IdleTimeoutMinutes;
                }
                
                // Check if settings have changed
                if (_idleMonitorService.IsEnabled() != currentEnabled ||
                    _idleMonitorService.IdleTimeoutMinutes() != currentTimeoutMinutes)
                {
                    // For example, a profile change from 15 to 30 minutes passes the comparison
                    // above and leads to a restart; a change to an unrelated profile field leaves
                    // both values equal and does nothing.
                    Log.Info($"Updating idle monitoring settings: IsEnabled={currentEnabled}, IdleTimeoutMinutes={currentTimeoutMinutes}");
                
                    // Update the service settings
                    _idleMonitorService.SetEnabled(currentEnabled);
                    _idleMonitorService.SetIdleTimeoutMinutes(currentTimeoutMinutes);
                   
                     // Restart the service to apply new settings
                    Task.Run(async () =>
                    {
                        try
                        {
                            // Stop and start run on the thread pool so the profile-changed handler
                            // returns without waiting; a failure during the restart is only logged
                            // and leaves the service in whatever state it reached.
                            await _idleMonitorService.StopAsync();
                            await _idleMonitorService.StartAsync();
                            Log.Info("Idle monitoring service restarted with new settings");
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Failed to restart idle monitoring service with new settings");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in UpdateIdleMonitoringSettings");
            }
        }

        /// <summary>
        /// Disconnects the SDPV2 manager and returns a task that completes when the manager reports
        /// Disconnected; if it is already disconnected the task completes at once.
        /// </summary>
        private Task DisconnectFromSdpV2Async()
        {
            if (SdpV2Manager.GetState() == ChannelState.Disconnected)
            {
                Log.Debug("Already disconnected from sdpv2, exiting");
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource();
            Log.Debug("Subscribing to SDPV2Manager.OnStateChange to wait for Disconnected state.");

            // Declared before assignment so the lambda can unsubscribe itself; without that, each
            // call would leave another handler attached.
            EventHandler<ChannelState> onStateChange = null;
            onStateChange = (sender, state) =>
            {
                Log.Debug($"OnStateChange event received: {state}");
                if (state == ChannelState.Disconnected)
                {
                    Log.Info("SDPV2Manager reached Disconnected state. Unsubscribing event handler and completing task.");
                    SdpV2Manager.UnsubscribeStateChange(onStateChange);
                    tcs.TrySetResult();
                }
            };

            // Subscribing before Disconnect() means a Disconnected event raised during the call is
            // not missed; TrySetResult tolerates a second Disconnected event.
            SdpV2Manager.SubscribeStateChange(onStateChange);
            SdpV2Manager.Disconnect();
            return tcs.Task;
        }

        /// <summary>
        /// Refuses an automatic switch to a different Windows user when the switch-users feature
        /// flag is off, returning a failure that carries the UserSwitchNotAllowed notification.
        /// </summary>
        private LoginCallResult HandleUserSwitchWhenReassignmentIsDisabled(string previousSid, string newSid)
        {
            Log.Info("Switch user reassignment is disabled by feature flag. User switch detected from " + previousSid + " to " + newSid);
            return NormalizeLoginFailed(
                NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.UserSwitch, NotificationMessageKeys.UserSwitchNotAllowed));
        }

        /// <summary>
        /// Automatic login for a known SID. It first tries a stored pre-login session. Otherwise it
        /// relaunches the VPN for the same signed-in user, or signs out a different one, then loads
        /// the profile, optionally restores the saved quick-login session and runs AfterLogin.
        /// Without a usable session it resolves the tenant or reassigns the device and returns
        /// failure.
        /// </summary>
        public async Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier clientProcSid, string userPrincipalName) {
            lock (_cancellationTokenLock) {
                _loginCancellationTokenSource = new CancellationTokenSource();
            }

            // The token source is set before waiting, so a CancelLogin that arrives while this
            // call is queued still reaches it.
            await _loginLogoutSemaphore.WaitAsync(nameof(AutoLoginWithSid));
            
            try {
                // Checked after taking the semaphore so the finally still releases it and clears
                // the token source on this early return.
                if (clientProcSid == null) {
                    Log.Error($"{nameof(AutoLoginWithSid)} called with null clientProcSid");
                    return NormalizeLoginFailed();
                }

                // Check if we have a pre-login session to restore
                if (_preLoginSessionStore.HasPreLoginSession())
                {
                    // A pre-login session, when present, is applied ahead of everything else, and
                    // the finally below clears it from the store whatever the outcome, so a failed
                    // one is never tried twice.
                    var preLoginSession = _preLoginSessionStore.GetPreLoginSession();
                    Log.Info($"[PreLogin] Detected active pre-login session, restoring for user {clientProcSid.Value}");
                    Log.Info($"[PreLogin] Pre-login backend UserId: {preLoginSession.BackendUserId}, TenantId: {preLoginSession.UserProfile?.TenantId}");

                    try {
                        try {
                            // Takes the current login's token, so CancelLogin during a user switch
                            // stops the restore at its cancellation checks.
                            await ApplyPreLoginSessionAsync(preLoginSession, clientProcSid.Value, _loginCancellationTokenSource.Token);
        
                            Log.Info("[PreLogin] Session restoration completed successfully");
                            
                            // NewSdpChannelOpened is false because this path reuses the channel
                            // opened before login instead of opening one.
                            return new LoginCallResult {
                                LoginSucceeded = true,
                                NewSdpChannelOpened = false, // Session already open from pre-login
                                IsPreLoginRestore = true
                            };
                        }
                        catch (OperationCanceledException) {
                            Log.Info("[PreLogin] Session restoration cancelled by user (during user switch)");
                            ClearCachedLoginState();
                            // Cancellation ends the whole auto login with a failure, whereas other
                            // restore errors fall through to the normal path below.
                            return NormalizeLoginFailed();
                        }
                        catch (Exception ex) {
                            Log.Error(ex, "[PreLogin] Failed to restore pre-login session, falling back to normal login");
                            // Resets the status to LoggedOut before the normal path runs, so the
                            // same-user check further down does not treat the half-restored
                            // session as logged in.
                            ClearCachedLoginState();
                        }
                    }
                    finally {
                        _preLoginSessionStore.ClearPreLoginSession();
                    }
                }

                // Continue with normal login flow if no pre-login session or pre-login restoration failed
                
                var userSwgConfigManager = _swgConfigManager;
                // All three config managers are pointed at this SID in one chained assignment
                // before any config is read, so the global config below is read for this user.
                _globalConfigManager.Sid = _userConfigManager.Sid = userSwgConfigManager.Sid = clientProcSid.Value;

                var globalConfig = _globalConfigManager.GlobalConfig;
                if (globalConfig != null)
                {
                    var wsconfig = WebApi.AppConfig;
                    // UI links are pushed from the global config only when the web API's app
                    // config has not already supplied a live-chat URL.
                    if (wsconfig?.LiveChatUrl == null)
                    {
                        UiCallbacks()?.OnAppConfigReceived(new SdpAppConfig
                        {
                            LiveChatUrl = globalConfig.LiveChatUrl,
                            KnowledgeBaseUrl = globalConfig.KnowledgeBaseUrl
                        });
                    }
                }

                if (_cachedLoginState.Status == LoginStatus.LoggedIn)
                {
                    // SIDs are compared case-insensitively; the same user already logged in just
                    // gets the VPN launched with the profile's ConnectOnLaunch value (false when
                    // unset), and no new channel is reported.
                    if (string.Equals(_cachedLoginState.Sid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Info("Launch from AutoLoginWithSid");
                        await Launcher().Launch(ProfileManager.CurrentUserProfile()?.ConnectOnLaunch?.Value ?? false);
                        _cachedLoginState.LoginType = LoginType.AutoLogin;
                        return new LoginCallResult{LoginSucceeded = true, NewSdpChannelOpened = false };
                    }
                    else
                    {
                        Log.Error("Login called with other user still logged in. Forcing complete sign out...");
                        // A different user triggers a full sign-out with keepSession false,
                        // clearing the previous user's stored session before this user's profile
                        // is loaded.
                        await SignOut(NotificationResourceHelper.CreateLogoutNotification(
                            NotificationTitleKeys.Logout, 
                            NotificationMessageKeys.AppRestarted), false);
                    }
                }

                // Get session/login data
                var loginStrategy = LoadProfile(clientProcSid);

                // A profile that cannot be loaded ends the login with a bare failure; LoadProfile
                // has already written this SID into the cached state.
                if (loginStrategy == null) {
                    return NormalizeLoginFailed();
                }

                var tenantProfile = ProfileManager.CurrentUserProfile();

                // A profile still under the legacy encryption always ends this login with the
                // AppUpgraded error. When it holds a session, that session is re-protected with
                // the current scheme, the login info is cleared, the version is set to DPAPI and
                // the profile saved.
                if (tenantProfile.EncryptionAlgVersion == UserProfile.EncryptionAlg.Legacy) {
                    if (!string.IsNullOrWhiteSpace(tenantProfile.ProtectedSdpSession)) {
                        var sdpSession = StringProtection.LegacyUnprotect(tenantProfile.ProtectedSdpSession);
                        tenantProfile.ProtectedSdpSession = StringProtection.Protect(sdpSession);
                        Log.Debug("LogoutFromWebApiAndClearAuthData was raised because of re-encrypt");
                        await ClearLoginInfo(tenantProfile);
                        tenantProfile.EncryptionAlgVersion = UserProfile.EncryptionAlg.DPAPI;
                        ProfileManager.SaveCurrentProfile(false, false);
                    }

                    return NormalizeLoginFailed(
                        NotificationResourceHelper.CreateLoginError(
                            NotificationTitleKeys.AppUpgraded, 
                            NotificationMessageKeys.AppUpgradedInvalidatePreviousSession));

                }

                // Only awaited for its side effects; the result itself is discarded.
                var _ = await _deviceTrustChecker.CheckAsync();
                // Applies the user config's Wi-Fi security choice before any session exists;
                // AfterLogin later sets it again from the profile.
                _firewallGuard.SetEnabled(_userConfigManager.UserConfig.IsWifiSecurityEnabled);

                
                Session sdpSession = null;
                SmbWebApiClient preLoginSmbWebApiClient = null;

                // If the process started from autologin (startup), we should pass the saved session
                if (!DpcProvider.CancelAutoSignIn
                    && ProfileManager.CurrentUserProfile().SdpSession != null
                    && ProfileManager.CurrentUserProfile().TenantId != null
                    && ProfileManager.CurrentUserProfile().QuickLoginEnabled)
                {
                    // Quick-login restore needs all four conditions: no cancel or sign-out since
                    // start, a saved session, a tenant and QuickLoginEnabled. SignOut and
                    // CancelLogin both set CancelAutoSignIn, which turns this path off.
                    preLoginSmbWebApiClient = WebApi.NewSmbWebApiClient(_reportingService);
                    DpcProvider.LockTokensForUpdate();

                    try {
                        // RestoreSessionAsync returns null instead of throwing for expired or
                        // rejected sessions; DpcProvider is then configured with that null and the
                        // branch after this block takes over.
                        sdpSession = await RestoreSessionAsync(preLoginSmbWebApiClient, ProfileManager.CurrentUserProfile().SdpSession,
                            clientProcSid, _loginCancellationTokenSource.Token);
                        DpcProvider.Configure(ProfileManager.CurrentUserProfile().TenantId, sdpSession);
                        
                        // The auto-logout service receives whatever RestoreSessionAsync returned,
                        // including null.
                        _autoLogoutService.StartSession(sdpSession);
                    }
                    finally {
                        DpcProvider.UnlockTokensForUpdate();
                    }

                    var currentTenantId = ProfileManager.CurrentUserProfile().TenantId;
                    var detectedTenantId = _tenantChangeDetector.GetCurrentTenantId();
                    // A non-empty detected tenant that differs from the profile's tenant only
                    // turns SDPV2 event processing back on; the profile's tenant is still used for
                    // this login.
                    if (!string.IsNullOrEmpty(detectedTenantId) && detectedTenantId != currentTenantId)
                    {
                        Log.Warn("Tenant switch detected: " + currentTenantId + " -> " + detectedTenantId);
                        SdpV2Manager.SetEventsProcessingEnabled(true);
                        Log.Info("SDPV2EventsProcessing enabled due to tenant switch.");
                    }
                }

                // Reached when there is no restored session or no tenant; every path through this
                // block returns LoginSucceeded false, including a completed tenant resolution or
                // device reassignment.
                if (sdpSession == null || ProfileManager.CurrentUserProfile().TenantId == null)
                {
                    // The detector gets the user principal name and the login token, so a tenant
                    // resolution in progress stops on CancelLogin.
                    var processed = await _tenantChangeDetector.TryResolveTenantAsync(clientProcSid.Value, _loginCancellationTokenSource.Token, userPrincipalName);
                    Log.Info($"processed result: {processed}");
                    if (processed)
                    {
                        await SdpV2Manager.Configure(DpcProvider.TenantId);
                        // ConnectAsync is started and not awaited, so the login call returns
                        // before the connection result is known.
                        _ = SdpV2Manager.ConnectAsync();
                    }
                    else if (DpcProvider.SessionUserSid == clientProcSid.Value)
                    {
                        // The device is already assigned to this SID from an earlier run, so no
                        // reassignment call is made.
                        Log.Info("User is the same (" + clientProcSid.Value + "), skipping reassign api call.");
                    }
                    else
                    {
                        // Configuring with nulls drops the current tokens so that the tenant read
                        // on the next line, and its certificates, are the ones used.
                        DpcProvider.Configure(null, null); // Clear current token, choose the one from OriginalTenantId this time
                        var oldTenantId = DpcProvider.OriginalTenantId;

                        // Without a tenant there is nothing to load certificates for, so the login
                        // fails with no error object.
                        if (string.IsNullOrEmpty(oldTenantId))
                        {
                            Log.Info("No tenant available for certificates check");
                            return new LoginCallResult{LoginSucceeded = false};
                        }

                        var result = DpcProvider.CheckAndLoadCertificates(oldTenantId);
                        Log.Debug($"CheckAndLoadCertificates result: {result} for tenantId: {oldTenantId}");

                        // Reassignment is attempted only when certificates for that tenant loaded;
                        // other results fall through to the plain failure at the end of the block.
                        if (result == CertificateUpdateResult.Done)
                        {
                            Log.Info($"IsSwitchUserEnabled value: {IsSwitchUserEnabled()}");
                            if (!IsSwitchUserEnabled()) {
                                return HandleUserSwitchWhenReassignmentIsDisabled(DpcProvider.SessionUserSid, clientProcSid.Value);
                            }

                            Log.Info($"Switch user reassignment is enabled. Proceeding with automatic user reassignment from {DpcProvider.SessionUserSid} to {clientProcSid.Value}.");
                            
                            // Proceed with automatic user reassignment: disconnect, clear tokens, and reassign to new user
                            
                            // First, close the SDP channel if it is open or opening
                            if (_sdpChannel.State == SdpChannelState.Open || _sdpChannel.State == SdpChannelState.Opening)
                            {
                                // The channel is closed only when open or opening, but the wait
                                // below runs in every case and blocks without a timeout until the
                                // channel reports closed.
                                _sdpChannel.TriggerClose();
                            }
                            _sdpChannel.WaitForCloseIndefinitely();

                            // Now handle the user reassignment
                            try
                            {
                                Log.Debug("Disconnecting from SDP V2 during auto login");
                                // Errors while disconnecting SDPV2 are logged and the reassignment
                                // still goes ahead.
                                await DisconnectFromSdpV2Async();
                                Log.Debug("Disconnect call to SDP V2 manager completed, waiting for Disconnected event...");
                            }
                            catch (Exception ex) { Log.Error(ex, "Error while disconnecting from SDP V2 during auto login"); }
                            
                            var smbApiClient = WebApi.NewSmbWebApiClient(_reportingService);
                            // Runs under the same cancellation token, so a network outage keeps
                            // this login waiting (and holding the semaphore) until connectivity
                            // returns or CancelLogin runs.
                            await AssignUserToDeviceWithRetryAsync(smbApiClient, clientProcSid.Value, userPrincipalName, oldTenantId);
                            await SdpV2Manager.Configure(oldTenantId);
                            _ = SdpV2Manager.ConnectAsync();
                        }
                    }
                    
                    return new LoginCallResult{LoginSucceeded = false};
                }

                // No cleanCertificates here, so a restored quick-login session keeps the tenant's
                // existing certificates.
                await AfterLogin(loginStrategy, sdpSession, ProfileManager.CurrentUserProfile().TenantId, ProfileManager.CurrentUserProfile().UserName);
                
                _cachedLoginState.LoginType = LoginType.AutoLogin;
                // The session user SID is recorded only after AfterLogin succeeds, which a later
                // auto login for the same SID relies on to skip reassignment.
                DpcProvider.SetSessionUserSid(clientProcSid.Value);
                
                return NormalizeLoginOk();
            }
            catch (DpcCheckException e) {
                _cachedLoginState.LoginType = LoginType.UserLogin;
                Log.Error("DPC Check Failed, Login Cancelled Exception:" + e.Message);
                return HandleLoginException(e);
            }
            catch (SecurityCheckException e)
            {
                _cachedLoginState.LoginType = LoginType.UserLogin;
                // Security check failed - return to login screen
                Log.Error("Login Failed. Security check not started. Exception:" + e.Message);
                return new LoginCallResult { LoginSucceeded = false };
            }
            catch (Exception e) {
                _cachedLoginState.LoginType = LoginType.UserLogin;
                return HandleLoginException(e);
            }
            finally {
                // Released on every return and exception path, including the early null-SID return
                // and the pre-login paths.
                _loginLogoutSemaphore.Release(nameof(AutoLoginWithSid));

                lock (_cancellationTokenLock) {
                    _loginCancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Refreshes the SWG-related fields on the shared state before returning it.
        /// </summary>
        public Task<LoginState> GetLoginStatus()
        {
            _cachedLoginState.SwgEnabled = DpcProvider?.IsSwgEnabled ?? false;
            // WF_State and MP_State are both filled from the same GetState call result type, so
            // they always hold the same text.
            _cachedLoginState.WF_State = _swgService?.GetState().ToString();
            _cachedLoginState.MP_State = _swgService?.GetState().ToString();

            // The DPC check result is refreshed only while a user is logged in or in transition;
            // when logged out the last value stays.
            if (_cachedLoginState.Status != LoginStatus.LoggedOut)
            {
                _cachedLoginState.DpcCheckSucceeded = DpcProvider?.DpcCheckSucceeded;
            }
            
            return Task.FromResult(_cachedLoginState);
        }

        /// <summary>
        /// Failures from the provider are logged at debug level and swallowed, so the returned task
        /// always completes successfully.
        /// </summary>
        public Task UpdateIdleTimeAsync(TimeSpan idleTime)
        {
            try
            {
                _idleTimeProvider.UpdateIdleTime(idleTime);
            }
            catch (Exception e)
            {
                Log.Debug(e, "Failed to update idle time in provider");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Status becomes LoggingIn on every progress step, and SendLoginStatus then turns SDPV2
        /// event processing off.
        /// </summary>
        private void ReportProgress(ProgressMessageKeys progressMessageKey)
        {
            _cachedLoginState.Status = LoginStatus.LoggingIn;
            _cachedLoginState.ProgressMessage = NotificationResourceHelper.ToResourceKey(progressMessageKey);
            SendLoginStatus(_cachedLoginState);
        }
        
        /// <summary>
        /// Same as ReportProgress but for logout; LoggingOut does not change SDPV2 event
        /// processing.
        /// </summary>
        private void ReportLogoutProgress(ProgressMessageKeys progressMessageKey)
        {
            _cachedLoginState.Status = LoginStatus.LoggingOut;
            _cachedLoginState.ProgressMessage = NotificationResourceHelper.ToResourceKey(progressMessageKey);
            SendLoginStatus(_cachedLoginState);
        }

        /// <summary>
        /// Registers the device certificate for the tenant, retrying every five seconds. Network
        /// errors retry without limit, while errors that carry an HTTP status are retried three
        /// times and thrown on the fourth.
        /// </summary>
        private async Task<CertificateUpdateResult> CheckAndGenerateCertificates(string tenantId,
            CancellationToken cancellationToken)
        {
            _eventReportingManager.ReportEvent(ReportingEvent.BuildLoginDeviceRegisterStartEvent(DateTime.UtcNow));

            int failedCount = 0;
            
            while (true)
            {
                // Checked before each attempt, and Task.Delay below uses the same token, so
                // cancellation surfaces as OperationCanceledException either way.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var result = DpcProvider.CheckAndGenerateCertificates(tenantId);
                    _eventReportingManager.ReportEvent(ReportingEvent.BuildLoginDeviceRegisterEndEvent(DateTime.UtcNow));
                    return result;
                }
                catch (Exception e)
                {
                    var sdpCertificateRegistrationException = new SdpChannelCertRegException(e);
                    // A null HTTP status is treated as a network problem and does not count toward
                    // the limit.
                    if (sdpCertificateRegistrationException.HttpStatus == null)
                    {
                        Log.Warn("Register device certificate failed due to network problems, retrying");
                    }
                    else
                    {
                        // Tracing HTTP errors: failures one to three raise failedCount to 1, 2 and
                        // 3 and retry; the fourth failure sees 3, reports the failed event and
                        // throws, which HandleLoginException maps to
                        // RegisterDeviceCertificateFail.
                        if (failedCount >= 3)
                        {
                            Log.Warn("Failed to register device certificate after maximum retries. Signing out...");
                            _eventReportingManager.ReportEvent(ReportingEvent.BuildLoginDeviceRegisterFailedEvent(DateTime.UtcNow));
                            throw sdpCertificateRegistrationException;
                        }
                        else
                        {
                            Log.Warn("Failed to register device certificate, retrying.");
                            failedCount++;
                        }
                    }
                    
                   await Task.Delay(5000, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Finishes every interactive login and the auto-login path that has a session. The
        /// sequence is: switch tenant and write it to the profile, validate files, configure the
        /// channel and SDPV2, register certificates, open the channel, run security checks, persist
        /// the session, mark LoggedIn, then start firewall, session-aware services, idle monitoring
        /// and trusted networks. Anything that throws before LoggedIn leaves the status reset in
        /// the finally.
        /// </summary>
        internal virtual async Task AfterLogin(UserSession userSession, Session sdpSession, string tenantId, string userName, bool cleanCertificates = false)
        {
            try
            {
                // The tenant is switched before the profile is written, so the tenant id and user
                // name land in that tenant's profile.
                ProfileManager.SwitchTenant(tenantId);
                ProfileManager.CurrentUserProfile().TenantId = tenantId;
                ProfileManager.CurrentUserProfile().UserName = userName;

                ReportProgress(ProgressMessageKeys.ValidatingFiles);
                // An integrity failure is only logged; the login continues regardless.
                if (!FileIntegrityValidation.ValidateFiles(out var inconsistencies))
                {
                    Log.Warn("File integrity check failed, inconsistencies found:");
                    Log.Warn(inconsistencies);
                }

                ReportProgress(ProgressMessageKeys.RegisteringDevice);
                DpcProvider.FireflyVersion = _swgService?.GetFireflyVersion();
                Log.Info("Firefly version: " + (DpcProvider.FireflyVersion ?? "null"));
                // The channel is configured with the current DpcProvider as its device context and
                // with the new tenant before any certificate work uses it.
                _sdpChannel.Configure((DeviceContext)DpcProvider, tenantId);
                await SdpV2Manager.Configure(tenantId);

                // Certificates are cleared after the channel and SDPV2 are configured and before
                // new ones are generated, so generation starts from an empty tenant store.
                if (cleanCertificates)
                {
                    Log.Debug("Clean certificates");
                    DpcProvider.ClearTenantCerts();
                }

                // Uses the field's current token, so CancelLogin interrupts the registration
                // retries.
                await CheckAndGenerateCertificates(tenantId, _loginCancellationTokenSource.Token);

                ReportProgress(ProgressMessageKeys.ConnectingToSdp);
                await OpenSdpChannelAsync();
                await ChannelReopener.RestartLoginFixAsync(_sdpChannel);
                // Runs after the channel is open; a failing check closes the channel and throws,
                // which lands in the finally below and then in the caller's catch.
                await RunSecurityChecksAsync();

                // The session is stored encrypted with the current protection and
                // QuickLoginEnabled is set, which is what AutoLoginWithSid later checks to restore
                // it.
                ProfileManager.CurrentUserProfile().ProtectedSdpSession = StringProtection.Protect(DpcProvider.SdpSession.ToString());
                ProfileManager.CurrentUserProfile().QuickLoginEnabled = true;
                ProfileManager.SaveCurrentProfile(false, false);

                if (!ProfileManager.CurrentUserProfile().SignedInAtLeastOnce)
                {
                    ProfileManager.CurrentUserProfile().SignedInAtLeastOnce = true;
                }

                ProfileManager.SaveCurrentProfile(true, false);
                // Assigned only after every earlier step succeeded; SignOut reads it to tell
                // session-aware services which session ended.
                DpcProvider.CurrentUserSession = userSession;

                try
                {
                    // A leftover static workspace that belongs to another tenant is deleted; a
                    // failure is logged and does not fail the login.
                    if (DorlaTorProcess.GetStaticWorkspace() != ProfileManager.CurrentUserProfile().TenantId)
                    {
                        DorlaTorProcess.DeleteStaticWorkspace();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Delete static workspace failed. Exception:" + e.Message);
                }

                Log.Info("Login succeded. Current user sid: {0}, Ip:{1}, Country Code: {2}, Region: {3}",
                    userSession.Sid, "Unknown", DpcProvider.CountryCode, DpcProvider.TimeZone);
                BasicLogger.Info("LOGIN", 7, "Login Finished successfully");

                // Setting LoggedIn here is what the finally checks, so steps after this point
                // cannot roll the status back even if they throw.
                _cachedLoginState.Status = LoginStatus.LoggedIn;
                _cachedLoginState.TenantId = ProfileManager.CurrentUserProfile().TenantId;
                _cachedLoginState.UserName = ProfileManager.CurrentUserProfile().UserName;
                _cachedLoginState.ProgressMessage = string.Empty;
                _cachedLoginState.Sid = userSession.Sid;
                SendLoginStatus(_cachedLoginState);

                try
                {
                    // Wi-Fi protection is enabled only when auto Wi-Fi security is on and
                    // always-on is off; if either setting is missing or throws, the guard is
                    // switched off instead.
                    _firewallGuard.SetEnabled(ProfileManager.CurrentUserProfile().AutoWifiSecurity.Value && !ProfileManager.CurrentUserProfile().AlwaysOnEnabled.Value);
                }
                catch (Exception e)
                {
                    _firewallGuard.SetEnabled(false);
                    Log.Error(e, "Error setting wifi service state after login");
                }

                // All services get OnSessionStarting before any gets OnSessionStarted, and
                // RaiseMethod keeps one failing service from stopping the rest.
                RaiseMethod(userSessionAware => userSessionAware.OnSessionStarting(userSession));
                RaiseMethod(userSessionAware => userSessionAware.OnSessionStarted(userSession));

                try
                {
                    // Troubleshooting overrides the profile's idle settings, matching
                    // UpdateIdleMonitoringSettingsIfNeeded; a failure to start only logs and the
                    // login still succeeds.
                    if (Troubleshooting.IsEnabled())
                    {
                        _idleMonitorService.SetEnabled(Troubleshooting.IdleMonitoringEnabled());
                        _idleMonitorService.SetIdleTimeoutMinutes(Troubleshooting.IdleTimeoutMinutes());
                    }
                    else
                    {
                        _idleMonitorService.SetEnabled(ProfileManager.CurrentUserProfile().SignOutOnIdle.SignOutOnIdleEnabled);
                        _idleMonitorService.SetIdleTimeoutMinutes(ProfileManager.CurrentUserProfile().SignOutOnIdle.IdleTimeoutMinutes);
                    }

                    await _idleMonitorService.StartAsync();
                    Log.Info($"Idle monitoring service started successfully: IsEnabled={_idleMonitorService.IsEnabled()}, IdleTimeoutMinutes={_idleMonitorService.IdleTimeoutMinutes()}");
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to start idle monitoring service");
                }

                _trustedNetworkSettings.SetTrustedWiredNetworks(ServiceSettings.Instance.TrustedWiredNetworks);
                _trustedNetworkSettings.SetTrustedWiredNetworksEnabled(ServiceSettings.Instance.TrustedWiredNetworksEnabled);
            }
            finally
            {
                // On failure only the cached fields are reset; no status is sent from here, so
                // listeners keep the last LoggingIn progress until the caller's error path or a
                // later flow sends an update.
                if (_cachedLoginState.Status != LoginStatus.LoggedIn)
                {
                    _cachedLoginState.Status = LoginStatus.LoggedOut;
                    _cachedLoginState.LoginType = LoginType.UserLogin;
                }
            }
        }

        /// <summary>
        /// Security checks for the pre-login restore path: a DPC or security check failure
        /// terminates the VPN process before rethrowing, so the caller's fallback runs with the VPN
        /// stopped.
        /// </summary>
        private async Task RunPreLoginSecurityChecksAsync(CancellationToken cancellationToken = default)
        {
            Log.Info("[PreLogin] Executing security checks (deferred from Session0)");
            
            try
            {
                await RunSecurityChecksAsync(cancellationToken);
                Log.Info("[PreLogin] Security checks completed successfully");
            }
            catch (DpcCheckException dpcCheckException)
            {
                Log.Error(dpcCheckException, "[PreLogin] DPC check failed during pre-login session restore");
                await Launcher().Terminate("DPC Security check failed");
                throw;
            }
            catch (SecurityCheckException securityCheckException)
            {
                Log.Error(securityCheckException, "[PreLogin] Security check failed during pre-login session restore");
                await Launcher().Terminate("Security check failed");
                throw;
            }
        }

        /// <summary>
        /// Waits for the background security checks and turns their outcome into progress or an
        /// exception. Checks are skipped for the browser implicit-token type and when DpcProvider
        /// does not require them; both cases record NotRequired.
        /// </summary>
        public async Task RunSecurityChecksAsync(CancellationToken cancellationToken = default)
        {
            if (await IsSecurityCheckNotNeededForSpecificSignIn())
            {
                UiCallbacks()?.OnSecurityCheckStatusChanged(SecurityCheckStatus.NotRequired);
                Log.Debug("DPC check not required for Login With Implicit Token");
                GetSecurityCheckState().SetStatus(SecurityCheckStatus.NotRequired);
                return;
            }

            if (!DpcProvider.RequireSecurityChecks)
            {
                Log.Debug("DPC check not required Security Checks configured as disable");
                GetSecurityCheckState().SetStatus(SecurityCheckStatus.NotRequired);
                return;
            }
            
            ReportProgress(ProgressMessageKeys.DPCCheck);

            // Wait for pre-login security checks to complete if they're running in background
            Log.Debug("Detected security checks running, waiting for completion...");
            // Completes when the background checks finish or the token is cancelled; with no
            // checks running it presumably returns at once, since the status switch runs directly
            // after.
            await GetSecurityCheckState().WaitForCompletionAsync(cancellationToken);
            
            switch (GetSecurityCheckState().GetStatus())
            {
                case SecurityCheckStatus.Success:
                    ReportProgress(ProgressMessageKeys.SecurityCheck);
                    break;
                // DPCFailed throws SecurityCheckException, which the login flows return as a bare
                // failure; the channel is closed and the status reset to Unknown before throwing,
                // so the next login waits for fresh results.
                case SecurityCheckStatus.DPCFailed:
                    _sdpChannel.TriggerClose();
                    GetSecurityCheckState().SetStatus(SecurityCheckStatus.Unknown);
                    throw new SecurityCheckException(GetSecurityCheckState().GetFailureReason());
                // ComplianceFailed throws DpcCheckException, which HandleLoginException turns into
                // the DPC policy notification with the reported reason.
                case SecurityCheckStatus.ComplianceFailed:
                    _sdpChannel.TriggerClose();
                    GetSecurityCheckState().SetStatus(SecurityCheckStatus.Unknown);
                    throw new DpcCheckException(GetSecurityCheckState().GetFailureReason());
                // Any other status, such as NotRequired or Unknown, passes without a progress
                // update or exception.
                default:
                    break;
            }
        }
        
        /// <summary>
        /// Sends the state to event subscribers first and then to the login callback, then applies
        /// status side effects on SDPV2 event processing and the auto-logout service.
        /// </summary>
        private void SendLoginStatus(LoginState state) {
            LoginStatusChanged?.Invoke(state);
            _loginCallback.OnLoginStatusChanged(state);

            // Every ReportProgress call takes this branch, so SDPV2 events stay paused for the
            // whole login.
            if (state.Status == LoginStatus.LoggingIn) {
                Log.Info("User logged in");
                SdpV2Manager.SetEventsProcessingEnabled(false);
            }

            // Logging out resumes SDPV2 event processing and drops all saved auto-logout sessions;
            // ClearCachedLoginState and SignOut both reach this branch.
            if (state.Status == LoginStatus.LoggedOut) {
                Log.Info("User logged out");
                SdpV2Manager.SetEventsProcessingEnabled(true);
                _autoLogoutService.ClearSavedSessions();
            }
        }

        /// <summary>
        /// Turns a saved session string into a usable session, or null. Null covers a missing
        /// string, an expired TCP token without a refresh token, an expired refresh token, a
        /// rejected refresh, cancellation and any other exception, since all of them are logged and
        /// mapped to null.
        /// </summary>
        private async Task<Session> RestoreSessionAsync(SmbWebApiClient smbApiClient, string previousSdpSession, SecurityIdentifier userSid, CancellationToken cancellationToken) {
            try {
                if (previousSdpSession == null) {
                    return null;
                }

                var session = Session.Parse(previousSdpSession);

                // No refresh token, most likely Implicit Login
                if (session.HasNoRefreshToken()) {
                    // Without a refresh token the session is reused as is while its TCP token is
                    // valid, because it cannot be renewed.
                    return session.HasTcpTokenExpired() ? null : session;
                }

                ReportProgress(ProgressMessageKeys.RefreshTokens);
                // Progress is reported before this check, so the UI shows RefreshTokens even when
                // the refresh token turns out to be expired.
                if (session.HasRefreshTokenExpired()) {
                    return null;
                }

                while (!cancellationToken.IsCancellationRequested) {
                    try{
                        // Network failures retry every five seconds until success or cancellation;
                        // cancellation during the delay throws and is caught by the outer handler,
                        // which also returns null.
                        return smbApiClient.RefreshTokens(session, true);
                    }
                    catch (HttpClientException ex) when (ex.NetworkIssue) {
                        Log.Info("Refreshing authentication tokens failed due to network problems, retrying in 5 seconds...");
                        await Task.Delay(5000, cancellationToken);
                    }
                    catch (HttpClientException) {
                        return null;
                    }
                }
            }
            catch (Exception e) {
                Log.Warn(e, "Error restoring session");
            }

            return null;
        }
        
        /// <summary>
        /// Used by the interactive logins: resolves the calling process's owner SID, loads that
        /// user's profile and throws when the profile cannot be loaded, so the caller's catch
        /// reports a login error.
        /// </summary>
        public UserSession CreateUserSessionAndLoadProfile(int pid)
        {
            var userSid = PID_TO_SID(pid);
            var loginStrategy = LoadProfile(userSid);

            if (loginStrategy == null)
            {
                throw new Exception($"Cannot create user session for pid {pid}");
            }

            return loginStrategy;
        }

        /// <summary>
        /// Loads user profile and creates the user session.
        /// </summary>
        /// <returns>User session or null if the profile cannot be loaded</returns>
        private UserSession LoadProfile(SecurityIdentifier sid) {
            // The cached Sid is set before loading, so it keeps this SID even when the load fails
            // and null is returned.
            var session = new UserSession(sid.Value);
            _cachedLoginState.Sid = sid.Value;
            
            // UserProfileChanged(false) runs only after a successful load.
            if (ProfileManager.LoadUserProfile(session)) {
                ProfileManager.UserProfileChanged(false);

                return session;
            }

            return null;
        }

        /// <summary>
        /// Maps a process id to its owner's SID. Process.GetProcessById throws ArgumentException
        /// for a process that is not running, and a null SID from the owner lookup raises
        /// InvalidOperationException naming the process.
        /// </summary>
        private static SecurityIdentifier PID_TO_SID(int pid) {
            var process = Process.GetProcessById(pid);

            var sid = process.OwnerSid();
            if (sid.IsNullSid()) {
                throw new InvalidOperationException($"Failed to determine SID for process {process.ProcessName} (pid:{pid})");
            }

            return sid;
        }

        /// <summary>
        /// Public sign-out: takes the login/logout semaphore, so it waits for any login in
        /// progress, then signs out with keepSession false, clearing the stored session.
        /// </summary>
        public async Task Logout(LogoutNotification logoutNotification) {
            await _loginLogoutSemaphore.WaitAsync(nameof(Logout));

            try {
                await SignOut(logoutNotification, false);
            }
            finally {
                _loginLogoutSemaphore.Release(nameof(Logout));
            }
        }

        /// <summary>
        /// Tears down the signed-in session in a fixed order and ends by reporting LoggedOut and
        /// telling the UI. keepSession true skips ClearLoginInfo, so the saved session and
        /// quick-login flag remain for a later login.
        /// </summary>
        private async Task SignOut(LogoutNotification logoutNotification = null, bool keepSession = false) {
            UiCallbacks()?.OnSignOutStart();

            // A sign-out while already LoggedOut only forwards the notification to the UI, so
            // repeated logout events do no cleanup twice.
            if (_cachedLoginState.Status == LoginStatus.LoggedOut) {
                // Ignore unexpected logout events.
                // e.g When a user logout from web.
                UiCallbacks()?.OnSignOut(logoutNotification);
                return;
            }
            
            ReportLogoutProgress(ProgressMessageKeys.Logout_Preparation);
            
            BasicLogger.StartFlow("LOGOUT");
            BasicLogger.Info("LOGOUT", 1, $"Logout ({logoutNotification?.Message})");
            BasicLogger.FinishFlow("LOGOUT");

            try
            {
                // Stop idle monitoring service if it's running
                await _idleMonitorService.StopAsync();
                Log.Info("Idle monitoring service stopped successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to stop idle monitoring service");
            }

            
            // The channel is asked to close here, before the VPN process is terminated; it is
            // closed again after session-aware services are told the session ended.
            _sdpChannel.TriggerWaitClose();

            if (!GetIsConnected()) {
                await (_swgService?.ResetAsync() ?? Task.CompletedTask);
            }

            ProfileManager.CurrentUserProfile().SessionId = null;

            // Prevents AutoLoginWithSid from restoring the saved quick-login session until the
            // flag is cleared elsewhere.
            DpcProvider.CancelAutoSignIn = true;
            
            ReportLogoutProgress(ProgressMessageKeys.Logout_Cleaning_configrations);
            
            await Launcher().Terminate("Sign out");
            
            _pathManager.Reset();
            
            _tunnelManager.Reset();

            ReportLogoutProgress(ProgressMessageKeys.Logout_Cleaning_tokens);
            // Skipped by CancelLogin, which signs out but keeps the session; Logout and the
            // different-user case in AutoLoginWithSid clear it.
            if (!keepSession) {
                await ClearLoginInfo(ProfileManager.CurrentUserProfile());
            }

            ReportLogoutProgress(ProgressMessageKeys.Logout_completion);

            // Saved after ClearLoginInfo so the cleared auth data and QuickLoginEnabled = false
            // reach disk.
            ProfileManager.SaveCurrentProfile(true, false);
            
            _pathManager.Reset();
            
            _tunnelManager.Reset();

            // Captured before CurrentUserSession is nulled below, so services receive the session
            // that ended rather than null.
            var userSession = DpcProvider.CurrentUserSession;

            RaiseMethod(userSessionAware => { 
                userSessionAware.OnSessionEnded(userSession);
            });

            DpcProvider.CurrentUserSession = null;
            _sdpChannel.TriggerClose();
            
            GetSecurityCheckState().Reset();
            _trustedNetworkSettings.SetTrustedWiredNetworksEnabled(false);
            _trustedNetworkSettings.SetTrustedWiredNetworks(Array.Empty<TrustedWiredNetworkSetting>());

            WebApi.CurrentUser = new UnauthenticatedUser();

            // The cached state takes tenant and user name from the current profile so the sign-in
            // screen can prefill them; Sid and progress become empty and the type returns to
            // UserLogin.
            _cachedLoginState.Status = LoginStatus.LoggedOut;
            _cachedLoginState.TenantId = ProfileManager.CurrentUserProfile().TenantId;
            _cachedLoginState.UserName = ProfileManager.CurrentUserProfile().UserName;
            _cachedLoginState.ProgressMessage = string.Empty;
            _cachedLoginState.Sid = string.Empty;
            _cachedLoginState.LoginType = LoginType.UserLogin;
            
            SendLoginStatus(_cachedLoginState);
            UiCallbacks()?.OnSignOut(logoutNotification);
        }

        /// <summary>
        /// Logs the device out on the backend and clears the profile's auth data on a thread-pool
        /// thread. Each half has its own try, so the profile is cleared even when the device logout
        /// throws, and the returned task does not fault.
        /// </summary>
        private Task ClearLoginInfo(UserProfile loginProfile) {
            return Task.Run(() => {
                try {
                    if (!DpcProvider.LogoutDevice()) {
                        Log.Warn("Failed to logout");
                    }
                }
                catch (Exception e) {
                    Log.Error(e, "Error logging out");
                }

                try {
                    // QuickLoginEnabled is cleared first, so even if ClearAuthData throws,
                    // AutoLoginWithSid will not attempt a quick-login restore from this profile.
                    loginProfile.QuickLoginEnabled = false;
                    loginProfile.ClearAuthData();
                }
                catch (Exception e) {
                    Log.Error(e, "Error clearing login info");
                }
            });
        }

        /// <summary>
        /// Calls the action on each session-aware service in injection order; an exception from one
        /// service is logged and the next service is still called.
        /// </summary>
        private void RaiseMethod(Action<IUserSessionAware> action)
        {
            foreach (var userSessionAware in _userSessionAwareServices)
            {
                try
                {
                    action(userSessionAware);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Unexpected exception in one of userSessionAware actions");
                }
            }
        }

        /// <summary>
        /// Logs the exception and turns it into a failed result carrying a notification picked by
        /// exception type.
        /// </summary>
        private LoginCallResult HandleLoginException(Exception e) {
            Log.Error(e, "Login failed.");

            // Arms are tried from top to bottom. A channel event either becomes the specific
            // sign-out notice SdpSignoutConditions returns or the generic error, certificate
            // registration and server certificate problems get their own messages, and an
            // unmatched exception falls to the generic contact-support error.
            ILoginError error = e switch {
                SdpChannelEventException sdpException => SdpSignoutConditions.CausesSignOut(sdpException.EventMessage, out var signout)
                    ? signout
                    : NotificationResourceHelper.CreateLoginError(
                        NotificationTitleKeys.LoginError,
                        NotificationMessageKeys.UnknownErrorContactSupport),
                SdpChannelCertRegException => NotificationResourceHelper.CreateLoginError(
                    NotificationTitleKeys.LoginError,
                    NotificationMessageKeys.RegisterDeviceCertificateFail),
                SdpChannelServerCertificateException => NotificationResourceHelper.CreateLoginError(
                    NotificationTitleKeys.Error,
                    NotificationMessageKeys.VPNCertHasBeenMoved),
                HttpClientException => NotificationResourceHelper.CreateLoginError(
                    NotificationTitleKeys.LoginError,
                    NotificationMessageKeys.UnknownErrorContactSupport),
                IntegrityCheckException => NotificationResourceHelper.CreateLoginError(
                    NotificationTitleKeys.RemainUsafe,
                    NotificationMessageKeys.FilesTamperedDownloadInstallerAgain),
                DpcCheckException dpcEx => NotificationResourceHelper.CreateDpcError(
                    NotificationTitleKeys.DPCPolicyCheck,
                    dpcEx.ComplianceFailureReason),
                _ => NotificationResourceHelper.CreateLoginError(
                    NotificationTitleKeys.LoginError,
                    NotificationMessageKeys.UnknownErrorContactSupport)
            };
            
            return NormalizeLoginFailed(error);
        }

        /// <summary>
        /// Moves a session prepared before Windows login to this user. It validates and configures
        /// the session, shows LoggingIn at once, copies configs under the user's SID and persists
        /// the profile, then runs security checks. After that it marks LoggedIn and notifies
        /// services, then starts auto-logout and idle monitoring. Exceptions are rethrown so
        /// AutoLoginWithSid can choose cancel or fallback.
        /// </summary>
        internal virtual async Task ApplyPreLoginSessionAsync(PreLoginState state, string windowsSid, CancellationToken cancellationToken) {
            // Restore session
            Log.Info($"[PreLogin] Applying pre-login session state for Windows user {windowsSid}, backend UserId: {state.BackendUserId}");
            
            Session sdpSession = null;

            try {
                sdpSession = await RestoreSessionFromPreLoginStateAsync(state);
                // Checked once after restoring and again inside the security checks; the copy and
                // profile steps in between are not interrupted.
                cancellationToken.ThrowIfCancellationRequested();

                // NOTIFY UI IMMEDIATELY - QAUI can now connect to named pipe
                _cachedLoginState.Status = LoginStatus.LoggingIn;
                _cachedLoginState.TenantId = state.UserProfile.TenantId;
                _cachedLoginState.UserName = state.UserProfile.UserName;
                _cachedLoginState.Sid = windowsSid;
                SendLoginStatus(_cachedLoginState);
                Log.Info("[PreLogin] UI notified of login progress - QAUI is now responsive");

                await ApplyPreLoginSessionPostLoginAsync(state.UserProfile, sdpSession, windowsSid);

                await RunPreLoginSecurityChecksAsync(cancellationToken); // Security check after all the network calls are done

                // LoggedIn is reported only after security checks pass; a failure there leaves
                // LoggingIn for AutoLoginWithSid to reset via ClearCachedLoginState.
                _cachedLoginState.Status = LoginStatus.LoggedIn;
                _cachedLoginState.LoginType = LoginType.LoginWithAuth0Token;
                SendLoginStatus(_cachedLoginState);

                // Services are notified after LoggedIn is sent, the reverse of AfterLogin, which
                // notifies them after its own LoggedIn update too but before idle monitoring.
                await NotifyPreLoginSessionStartedAsync(state, windowsSid);

                // Idle monitoring here reads only the profile's settings, without the
                // troubleshooting override that AfterLogin applies.
                await StartIdleMonitoringAsync(sdpSession, windowsSid);

                // Log complete transition summary for production verification
                Log.Info(
                    $"[PreLogin] Transition Summary: " +
                    $"WindowsSid={windowsSid}, " +
                    $"BackendUserId={state.BackendUserId}, " +
                    $"Network={state.NetworkFingerprint}, " +
                    $"SessionAge={DateTime.UtcNow - state.Timestamp}, " + 
                    $"AutoLocation={state.AutoLocation}, " +
                    $"Protocol={state.Protocol}");

                Log.Info("[PreLogin] Session state applied successfully - user is now in normal post-login state");
            }
            catch (OperationCanceledException) {
                Log.Info("[PreLogin] Session restoration cancelled (likely due to user switch)");
                throw; // Re-throw to indicate cancellation
            }
            catch (Exception ex) {
                Log.Error(ex, "[PreLogin] Failed to apply session state");
                throw; // Re-throw to trigger fallback to normal login
            }
        }

        /// <summary>
        /// Validates the stored pre-login session and configures DpcProvider with it: an expired
        /// TCP token or a missing profile or tenant throws InvalidOperationException, which the
        /// caller treats as a fallback case.
        /// </summary>
        private async Task<Session> RestoreSessionFromPreLoginStateAsync(PreLoginState state) {
            // Parse the SDP session
            var session = Session.Parse(state.SdpSession);
            
            // Validate session token is still valid
            if (session.HasTcpTokenExpired()) {
                Log.Error("[PreLogin] Session token expired");
                throw new InvalidOperationException("Pre-login session expired");
            }
            
            // Validate state.UserProfile is not null
            if (state.UserProfile == null || string.IsNullOrEmpty(state.UserProfile.TenantId))
            {
                Log.Error("[PreLogin] Cannot restore session: UserProfile or TenantId is null");
                throw new InvalidOperationException("Pre-login session has invalid user profile or tenant ID");
            }

            // Restore per-user profile state
            DpcProvider.Configure(state.UserProfile.TenantId, session);

            // SDP channel should already be open from pre-login session
            if (_sdpChannel.State != SdpChannelState.Open) {
                // A channel that is not open is only logged; the restore continues with the
                // session as is.
                Log.Warn("[PreLogin] SDP channel not open, may need to reopen");
            }

            // The method has no real asynchronous work; the session is wrapped in a completed
            // task.
            return await Task.FromResult(session);
        }

        /// <summary>
        /// Points DpcProvider and the three config managers at the Windows user's SID, then saves
        /// the global and SWG configs under that SID before activating the profile.
        /// </summary>
        private Task ApplyPreLoginSessionPostLoginAsync(UserProfile loginProfile, Session sdpSession, string sid) {
            DpcProvider.UserSid = _globalConfigManager.Sid =
                _userConfigManager.Sid = _swgConfigManager.Sid = sid;

            // Copy GlobalConfig from Session0 to Windows user directory
            if (_globalConfigManager.GlobalConfig != null) {
                _globalConfigManager.SaveConfig(sid, _globalConfigManager.GlobalConfig);
                Log.Info("[PreLogin] GlobalConfig copied from Session0 to Windows user directory");
            }

            if (_swgConfigManager.SwgConfig != null) {
                // Only the enabled flag from DpcProvider is written into a new SwgConfig, and the
                // UI is told the same value with no error.
                _swgConfigManager.SaveConfig(sid, new SwgConfig { IsEnabled = DpcProvider.IsSwgEnabled });
                Log.Info("[PreLogin] SwgConfig copied from Session0 to Windows user directory");

                UiCallbacks()?.OnSwgEnabledChanged(new SwgStateAndError { Enabled = DpcProvider.IsSwgEnabled, IsError = false });
            }

            ActivateUserSession(loginProfile, sdpSession, sid);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads the pre-login profile as the current one, stores the session encrypted with quick
        /// login enabled and saves it, then saves the user config under the SID when one is loaded.
        /// </summary>
        private void ActivateUserSession(UserProfile loginProfile, Session sdpSession, string sid)
        {
            ProfileManager.LoadLoginInfo(loginProfile);
            ProfileManager.CurrentUserProfile().ProtectedSdpSession = StringProtection.Protect(sdpSession.ToString());
            ProfileManager.CurrentUserProfile().QuickLoginEnabled = true;
            ProfileManager.SaveCurrentProfile(true, false);

            Log.Info($"User profile applied with session persistence enabled: {loginProfile.UserID}");

            // Copy UserConfig from Session0 to Windows user directory
            if (_userConfigManager.UserConfig != null)
            {
                _userConfigManager.SaveConfig(sid, _userConfigManager.UserConfig);
                Log.Info("[PreLogin] UserConfig copied from Session0 to Windows user directory");
            }
        }

        /// <summary>
        /// Creates and registers the user session, marks the VPN service as restored in the
        /// pre-login store, then calls OnSessionStarting on every service before any
        /// OnSessionStarted.
        /// </summary>
        private async Task NotifyPreLoginSessionStartedAsync(PreLoginState state, string windowsSid)
        {
            var userSession = new UserSession(windowsSid);
            DpcProvider.CurrentUserSession = userSession;

            _preLoginSessionStore.MarkVpnServiceRestored();
            Log.Info("[PreLogin] VPN service restoration marked - VpnSvc will skip Launch/Terminate");

            Log.Info($"[PreLogin] Notifying {_userSessionAwareServices.Count()} session-aware services");
            RaiseMethod(userSessionAware => userSessionAware.OnSessionStarting(userSession));
            RaiseMethod(userSessionAware => userSessionAware.OnSessionStarted(userSession));

            await Task.CompletedTask;
        }

        /// <summary>
        /// Starts the auto-logout service for the session even when idle monitoring cannot start;
        /// without SignOutOnIdle settings the idle monitor is left untouched.
        /// </summary>
        private async Task StartIdleMonitoringAsync(Session sdpSession, string windowsSid) {
            _autoLogoutService.StartSession(sdpSession);

            Log.Info("Auto-logout service started for user " + windowsSid);

            try
            {
                // Start idle monitoring service
                if (ProfileManager.CurrentUserProfile()?.SignOutOnIdle == null)
                {
                    Log.Warn("Cannot start idle monitoring: CurrentUserProfile or SignOutOnIdle is null");
                    return;
                }

                // Update the service settings based on current profile settings
                _idleMonitorService.SetEnabled(ProfileManager.CurrentUserProfile().SignOutOnIdle.SignOutOnIdleEnabled);
                _idleMonitorService.SetIdleTimeoutMinutes(ProfileManager.CurrentUserProfile().SignOutOnIdle.IdleTimeoutMinutes);

                await _idleMonitorService.StartAsync();
                Log.Info($"Idle monitoring started: IsEnabled={_idleMonitorService.IsEnabled()}, IdleTimeoutMinutes={_idleMonitorService.IdleTimeoutMinutes()}");
            }
            catch (Exception ex) {
                Log.Error(ex, "Failed to start idle monitoring");
            }
        }

        /// <summary>
        /// Detaches the idle and profile handlers registered in the constructor, releases the login
        /// semaphore and disposes the current token source; any error is logged rather than thrown.
        /// </summary>
        public void Dispose() {
            try {
                _idleMonitorService?.UnsubscribeIdleStateChanged(OnIdleStateChanged);
                ProfileManager?.UnsubscribeProfileChanged(OnProfileChanged);

                _loginLogoutSemaphore?.Release(nameof(Dispose));
                _loginCancellationTokenSource?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during LoginSvc disposal");
            }
        }

        /// <summary>
        /// Failed result with an optional notification; a null error means the UI gets no message
        /// text.
        /// </summary>
        private LoginCallResult NormalizeLoginFailed(ILoginError error = null) {
            return new LoginCallResult { LoginSucceeded = false, Error = error };
        }

        /// <summary>
        /// Success result used by every flow that opened a new SDP channel; the same-user relaunch
        /// and pre-login restore build their own results with NewSdpChannelOpened false.
        /// </summary>
        private LoginCallResult NormalizeLoginOk() {
            return new LoginCallResult { LoginSucceeded = true, NewSdpChannelOpened = true };
        }
    }
}
