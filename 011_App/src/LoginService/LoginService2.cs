/*
 * Runs the sign-in and sign-out flows of an IPC service and keeps one shared login state that the
 * UI and other services watch. Login takes an id token, and AutoLoginWithSid takes the SID of a
 * client process; the auto path may restore a pre-login session, refresh a cached session, or fall
 * back to device login and user reassignment, and both login paths end in AfterLogin. AfterLogin
 * configures the channels, registers certificates, waits for the device-compliance (DPC) result,
 * persists the session and starts session-aware services and idle monitoring. Logout, CancelLogin
 * and both login paths are serialized by _authActionLock. Each login attempt publishes its own
 * CancellationTokenSource so that CancelLogin can stop it, and every status change is pushed to
 * listeners through NotifyLoginStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using App.Settings;
using Zenrora.CrossSolution.Logging;
using DorlaTor.Core;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using DorlaTor.Service.DPCService.consts;
using sdpv2.api.constants;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;

namespace LoginServices
{
    public partial class LoginService2 : IpcServiceBase, ILoginSvc, ILoginServiceInternal
    {
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly SettingsEventReporter _settingsEventReporter;
        private readonly IEnumerable<IUserSessionAware> _userSessionAwareServices;
        /// <summary>
        /// Serializes Login, AutoLoginWithSid, Logout and CancelLogin. LogoutImpl and AfterLogin
        /// expect the caller to already hold it, because they take no lock of their own.
        /// </summary>
        private readonly LoggingSemaphoreLock _authActionLock = new LoggingSemaphoreLock() { LogOnlyContention = false };
        private readonly IFireflyService _fireflyService;
        private readonly IGeolocationService _geolocationService;
        private readonly INetworkInfoService _networkInfoService;
        private readonly UserConfigManager _userConfigManager;
        private readonly GlobalConfigManager _globalConfigManager;
        private readonly ITenantAndUserSwitchService _tenantAndUserSwitchService;
        private readonly ConfigurationManager _configurationManager;
        private readonly TrustedNetworkHandler _trustedNetworkHandler;
        private readonly ILoginSvcCallback _loginSvcCallback;
        private readonly IEventReportingSvc _eventReportingSvc;
        private readonly IWifiSecurityService _wifiSecurityService;
        private readonly VpnServiceClient _vpnServiceClient;
        private readonly CallbackHolder<ISvcToUiCallbacks> _svcToUiCallbacks;
        /// <summary>
        /// The single mutable LoginState shared by every flow. GetLoginStatus and
        /// NotifyLoginStatusChanged hand out this same instance, so receivers see later changes to
        /// it as well.
        /// </summary>
        private LoginState _currentLoginState;
        private ISdpTokensRefreshService _sdpTokensRefreshService;
        private readonly TenantTokenHandler _tenantTokenHandler;
        /// <summary>
        /// Replaced with a fresh source by each login attempt while holding
        /// _loginCancelationTokenSourceSyncRoot, and set back to null when that attempt ends. Code
        /// inside an attempt reads .Token from this field directly, so it is expected to be
        /// non-null while an attempt holds _authActionLock.
        /// </summary>
        private CancellationTokenSource _loginCancelationTokenSource = new CancellationTokenSource();
        private object _loginCancelationTokenSourceSyncRoot = new object();
        private readonly IDpcService _dpcService;
        private readonly IAutoLogoutService _autoLogoutService;
        private readonly IIdleTimeProvider _idleTimeProvider;
        private readonly IPreLoginSessionService _preLoginSessionService;
        private readonly IFileSystem _fileSystem;
        private readonly IBackgroundTasksServiceClient _serviceClient;
        private ISessionHandler _sessionHandler;
        private readonly ISignInObserver _signInObserver;
        /// <summary>
        /// Optional constructor argument. Every use goes through ?., so without it the "login"
        /// provider readiness is simply never reported.
        /// </summary>
        private readonly IConnectionDecisionEvaluator? _connectionDecisionEvaluator;
        /// <summary>
        /// A null value means the global config sets no policy, and
        /// ApplyCurrentSwitchUsePolicyState then falls back to _switchUserFeatureFlag. Both fields
        /// are read and written only under _switchUserSyncRoot.
        /// </summary>
        private bool? _switchUserPolicy;
        private bool _switchUserFeatureFlag;
        private readonly object _switchUserSyncRoot = new object();

        private VpnServiceClient VpnClient => _vpnServiceClient;

        private CallbackHolder<ISvcToUiCallbacks> SvcToUiCallbacksHolder => _svcToUiCallbacks;

        /// <summary>
        /// Resolves the callback through the holder on every access instead of caching it, so a UI
        /// that reconnects is picked up; most callers use ?. because there may be no UI attached.
        /// </summary>
        private ISvcToUiCallbacks SvcToUiCallbacks => SvcToUiCallbacksHolder?.Get();

        public event Action<LoginState> LoginStatusChanged;

        /// <summary>
        /// Defaults to true. LogoutImpl stops the service in _fireflyService only when something
        /// has set this to false.
        /// </summary>
        public bool IsReady { get; set; } = true;

        public IDpcService DpcService => _dpcService;

        public LoginType CurrentLoginType
        {
            get { return _currentLoginState.LoginType; }
            set { _currentLoginState.LoginType = value; }
        }

        /// <summary>
        /// Derived from the policy and the feature flag by ApplyCurrentSwitchUsePolicyState. It
        /// decides whether AutoLoginWithSid may reassign the device to a different Windows user
        /// after fresh certificates are downloaded.
        /// </summary>
        public bool IsSwitchUserEnabled { get; private set; }

        /// <summary>
        /// Stores the dependencies, then builds a LoggedOut state seeded with the tenant and user
        /// name of any profile already loaded. It subscribes to idle events, app launch, settings
        /// saves, the switch-user policy and the switch-user feature flag. Dispose removes only the
        /// idle and settings-saved handlers.
        /// </summary>
        public LoginService2(SdpChannel sdpChannel, IPendingMessages pendingMessages, DeviceContext deviceContext, IDpcService dpcService,
            IFireflyService fireflyService, VpnServiceClient vpnServiceClient, IGeolocationService geolocationService,
            INetworkInfoService networkInfoService, CallbackHolder<ISvcToUiCallbacks> svcToUiCallbacks, UserProfileManager userProfileManager,
            IEnumerable<IUserSessionAware> userSessionAware, TrustedNetworkHandler trustedNetworkHandler, ILoginSvcCallback loginSvcCallback,
            UserConfigManager userConfigManager, GlobalConfigManager globalConfigManager, ITenantAndUserSwitchService tenantAndUserSwitchService,
            IEventReportingSvc eventReportingSvc, IWifiSecurityService wifiSecurityService, ISdpTokensRefreshService sdpTokensRefreshService,
            TenantTokenHandler tenantTokenHandler, IAutoLogoutService autoLogoutService, IIdleTimeProvider idleTimeProvider,
            SettingsEventReporter settingsEventReporter, IPreLoginSessionService preLoginSessionService, ConfigurationManager configurationManager,
            IFileSystem fileSystem, IBackgroundTasksServiceClient serviceClient, ISignInObserver signInObserver,
            IConnectionDecisionEvaluator? connectionDecisionEvaluator = null) : base(sdpChannel, pendingMessages, deviceContext, userProfileManager)
        {
            _dpcService = dpcService;
            _fireflyService = fireflyService;
            _geolocationService = geolocationService;
            _networkInfoService = networkInfoService;
            _vpnServiceClient = vpnServiceClient;
            _svcToUiCallbacks = svcToUiCallbacks;
            // Materialized once, so each later foreach over the session-aware services sees the
            // same fixed list instead of re-running a deferred sequence.
            _userSessionAwareServices = userSessionAware.ToList();
            _trustedNetworkHandler = trustedNetworkHandler;
            _loginSvcCallback = loginSvcCallback;
            _globalConfigManager = globalConfigManager;
            _userConfigManager = userConfigManager;
            _tenantAndUserSwitchService = tenantAndUserSwitchService;
            _eventReportingSvc = eventReportingSvc;
            _wifiSecurityService = wifiSecurityService;
            _tenantTokenHandler = tenantTokenHandler;
            _autoLogoutService = autoLogoutService;
            _idleTimeProvider = idleTimeProvider;
            _settingsEventReporter = settingsEventReporter;
            _preLoginSessionService = preLoginSessionService;
            _configurationManager = configurationManager;
            _fileSystem = fileSystem;
            _serviceClient = serviceClient;
            _signInObserver = signInObserver;
            _connectionDecisionEvaluator = connectionDecisionEvaluator;

            // Sid starts empty and LoginType starts NotDefined. Both are overwritten during a
            // login and reset by LogoutImpl.
            _currentLoginState = new LoginState()
            {
                TenantId = _userProfileManager.CurrentUserProfile?.TenantId,
                UserName = _userProfileManager.CurrentUserProfile?.UserName,
                Status = LoginStatus.LoggedOut,
                ProgressMessage = string.Empty,
                Sid = string.Empty,
                LoginType = LoginType.NotDefined
            };
            _sdpTokensRefreshService = sdpTokensRefreshService;

            _autoLogoutService.IdleStateChanged += AutoLogoutService_IdleStateChanged;
            SvcToUiCallbacksHolder.AppOnLaunch += OnAppLaunch;
            _userProfileManager.AddSettingsSaved(OnSettingsSaved);

            _globalConfigManager.SubscribeToProperty<bool?>(
                cfg => cfg.SwitchUserDetectionEnabled,
                OnSwitchUserDetectionPolicyChanged);

            // The subscription call also returns the flag's current value, which seeds the field
            // before the first recompute below.
            _switchUserFeatureFlag = _globalConfigManager.SubscribeToFeatureFlag(
                "ffKey.agent.switch.users.enabled",
                OnSwitchUserDetectionFlagChanged);

            // Combines whatever policy and flag values are known at construction, so
            // IsSwitchUserEnabled is valid before either subscription fires.
            ApplyCurrentSwitchUsePolicyState();
        }

        private LoginStatus GetIpcLoginState()
        {
            return _currentLoginState.Status;
        }

        /// <summary>
        /// Changes only the Status field and does not notify anyone; callers follow up with
        /// NotifyLoginStatusChanged themselves. Setting the same status again returns early, so the
        /// readiness update below fires only on a real transition.
        /// </summary>
        private void SetIpcLoginState(LoginStatus newState)
        {
            if (_currentLoginState.Status == newState)
            {
                return;
            }

            _currentLoginState.Status = newState;
            // Entering either in-progress state marks the "login" provider NotReady.
            // ResetToLoggedOut, AfterLogin, LogoutImpl and ApplyPreLoginSessionAsync are the
            // places that set it back to Ready.
            if (newState == LoginStatus.LoggingIn || newState == LoginStatus.LogginOut)
            {
                _connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.NotReady);
            }
        }

        /// <summary>
        /// Set after construction. CheckAndGenerateCertificates and RefreshSessionAsync call it
        /// through ?. to report long connectivity loss, so when none is set those reports are
        /// skipped.
        /// </summary>
        public void SetSessionHandler(ISessionHandler sessionHandler)
        {
            _sessionHandler = sessionHandler;
        }

        /// <summary>
        /// The field is written under the lock, but the lock is released before
        /// ApplyCurrentSwitchUsePolicyState takes it again for the recompute.
        /// </summary>
        private void OnSwitchUserDetectionFlagChanged(bool enabled)
        {
            Logger.Info("Switch user feature flag changed. New value: {Enabled}", enabled);
            lock (_switchUserSyncRoot)
            {
                _switchUserFeatureFlag = enabled;
            }
            ApplyCurrentSwitchUsePolicyState();
        }

        private void OnSwitchUserDetectionPolicyChanged(bool? policy)
        {
            Logger.Info("Switch user global-config policy changed. New value: {Policy}", policy);
            lock (_switchUserSyncRoot)
            {
                _switchUserPolicy = policy;
            }
            ApplyCurrentSwitchUsePolicyState();
        }

        /// <summary>
        /// Recomputes and logs only when the result changes. The lock keeps a concurrent policy
        /// change and flag change from interleaving between the reads and the write.
        /// </summary>
        private void ApplyCurrentSwitchUsePolicyState()
        {
            lock (_switchUserSyncRoot)
            {
                bool? policy = _switchUserPolicy;
                bool featureFlag = _switchUserFeatureFlag;
                // A policy that is set always wins, and the flag applies only when the policy is
                // null. For example, policy=false with flag=true gives false, while policy=null
                // with flag=true gives true.
                bool result = policy.GetValueOrDefault(featureFlag);
                if (IsSwitchUserEnabled != result)
                {
                    Logger.Info("IsSwitchUserEnabled recomputed: policy={Policy}, featureFlag={FeatureFlag}, result={Result}", policy, featureFlag, result);
                    IsSwitchUserEnabled = result;
                }
            }
        }

        /// <summary>
        /// When a UI starts while no one is signed in, it is told to show the signed-out view; the
        /// null argument means no notification message is attached.
        /// </summary>
        private void OnAppLaunch(object sender, EventArgs eventArgs)
        {
            if (_currentLoginState.Status == LoginStatus.LoggedOut)
            {
                SvcToUiCallbacks?.OnSignOut(null);
            }
        }

        /// <summary>
        /// Returns true only for ImplicitToken logins. EnableSdpEvents and PreLoginDpcCheckAsync
        /// use it to skip waiting for the DPC result.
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
        /// The status is set first, so the NotReady update in SetIpcLoginState cannot fire on this
        /// path. Listeners are then notified, which in NotifyLoginStatusChanged stops token refresh
        /// and re-enables SDPV2 API events, and readiness is restored last. LoginType, TenantId and
        /// UserName are left unchanged here.
        /// </summary>
        private void ResetToLoggedOut()
        {
            SetIpcLoginState(LoginStatus.LoggedOut);
            _currentLoginState.Sid = null;
            _currentLoginState.ProgressMessage = null;
            NotifyLoginStatusChanged(_currentLoginState);
            _connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
        }

        /// <summary>
        /// Reads the "iss" claim from the JWT payload without checking the signature. It returns
        /// null when the token does not have exactly three dot-separated parts, when the claim is
        /// missing, or when any step throws (for example a null token or invalid JSON), and logs
        /// the exception in the last case.
        /// </summary>
        internal static string ExtractJwtIssuer(string jwt)
        {
            try
            {
                // With StringSplitOptions.None, empty segments still count, so "a..c" has three
                // parts while "a.b" has two and returns null.
                string[] parts = jwt.Split('.', StringSplitOptions.None);
                if (parts.Length != 3)
                {
                    return null;
                }

                byte[] payload = P81JwtPayload.Base64UrlDecode(parts[1]);
                return JObject.Parse(Encoding.UTF8.GetString(payload))["iss"]?.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to extract issuer from JWT token");
                return null;
            }
        }

        /// <summary>
        /// Manual sign-in from an id token. It takes the lock, loads the caller's profile, checks
        /// the token issuer, creates an SDP session through the web API, and then runs AfterLogin
        /// with certificate cleanup and starts token refresh. It returns a LoginCallResult rather
        /// than throwing; failures become error notifications through FailedLoginResult.
        /// </summary>
        public async Task<LoginCallResult> Login(LoginArgs args)
        {
            CancellationTokenSource loginTokenSource = null;
            try
            {
                // Set before the lock is taken, so a concurrent GetLoginStatus can already report
                // this type while an earlier operation still holds the lock.
                _currentLoginState.LoginType = args.loginType;
                lock (_loginCancelationTokenSourceSyncRoot)
                {
                    // Published before waiting on _authActionLock, so a CancelLogin issued while
                    // this attempt is queued cancels this attempt's source and not an earlier one.
                    _loginCancelationTokenSource = loginTokenSource = new CancellationTokenSource();
                }

                // Every path after this point reaches the finally block, which releases the lock,
                // because the wait happens inside the try.
                await _authActionLock.WaitAsync(nameof(Login));

                // This public overload throws when the profile cannot be loaded or the process SID
                // is null. The generic catch turns that into a failed result.
                ProfileHost userSession = CreateUserSessionAndLoadProfile(args.clientPid);
                // Each manual login gets a new random session id on the loaded profile, and
                // LogoutImpl clears it again.
                _userProfileManager.CurrentUserProfile.SessionId = Guid.NewGuid().ToString();

                P81JwtPayload payload = P81JwtPayload.Parse(args.idToken);
                // The issuer is read from the raw token separately from the parsed payload. An
                // invalid issuer returns early with an UnauthorizedAccessException, which
                // FailedLoginResult sends to its default branch, giving the generic LoginFailed
                // message.
                if (!DorlaTor.Core.ConfigurationManager.IsValidDomain(ExtractJwtIssuer(args.idToken), out string issuerError))
                {
                    Logger.Error("JWT issuer validation failed: " + issuerError);
                    return FailedLoginResult(new UnauthorizedAccessException("Invalid authentication server: " + issuerError));
                }

                SmbWebApiAuth auth = new SmbWebApiAuth(payload.RawJwt, payload.TenantId, null);
                SmbWebApiClient smbApiClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);
                // This also moves the status to LoggingIn, so from here on a failure in the
                // generic catch resets the state to LoggedOut.
                SetLoginProgressMessage(ProgressMessageKeys.CreatingSdpSession);

                Session sdpSession = null;
                // Token updates are locked across both session creation and device-context
                // configuration, and the finally unlocks them even when CreateSdpSession throws.
                _deviceContext.LockTokensForUpdate();
                try
                {
                    sdpSession = smbApiClient.CreateSdpSession(auth);
                    _deviceContext.Configure(payload.TenantId, sdpSession);
                }
                finally
                {
                    _deviceContext.UnlockTokensForUpdate();
                }

                // The last argument asks AfterLogin to clear tenant certificates before
                // registering them again; the auto-login path passes false.
                await AfterLogin(userSession, sdpSession, payload.TenantId, payload.Name, true);
                // Started only after AfterLogin succeeds, using the session stored in the device
                // context rather than the local sdpSession.
                _sdpTokensRefreshService.Start(_deviceContext.SdpSession);
                // A successful manual login always ends as SAML, whatever login type the arguments
                // carried.
                _currentLoginState.LoginType = LoginType.SAML;
                return SuccessfulLoginResult();
            }
            catch (DpcCheckFailedExceptionWeb dpcEx)
            {
                // A DPC failure always resets to LoggedOut, whatever the current status, and then
                // maps to a DPC error notification.
                _currentLoginState.LoginType = LoginType.NotDefined;
                Logger.Error("DPC Check Failed, Login Cancelled Exception:" + dpcEx.Message);
                ResetToLoggedOut();
                return FailedLoginResult(dpcEx);
            }
            catch (Exception ex)
            {
                _currentLoginState.LoginType = LoginType.NotDefined;
                // Resets only when the status is still LoggingIn. AfterLogin's own finally already
                // forces LoggedOut when it fails, so this covers failures between the progress
                // message and AfterLogin.
                if (GetIpcLoginState() == LoginStatus.LoggingIn)
                {
                    ResetToLoggedOut();
                }
                return FailedLoginResult(ex);
            }
            finally
            {
                // The lock is released before the token source is cleared, so a queued attempt may
                // publish its own source first; the identity check below then leaves that newer
                // source alone.
                _authActionLock.Release(nameof(Login));
                lock (_loginCancelationTokenSourceSyncRoot)
                {
                    // Clearing this attempt's source to null makes CancelLogin a no-op after the
                    // attempt ends; a source set by a later attempt is kept. The old source is not
                    // disposed.
                    if (_loginCancelationTokenSource == loginTokenSource)
                    {
                        _loginCancelationTokenSource = null;
                    }
                }
            }
        }

        /// <summary>
        /// Any provider failure is logged and reported as zero idle time instead of being thrown to
        /// the IPC caller.
        /// </summary>
        public async Task<TimeSpan> GetIdleTimeAsync()
        {
            try
            {
                return await _idleTimeProvider.GetCurrentIdleTimeAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to get idle time from provider");
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Not an async method, so the exception is thrown directly at the call site instead of
        /// being stored in a returned Task.
        /// </summary>
        public Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args)
        {
            throw new UnauthorizedAccessException("Implicit login disabled for security");
        }

        /// <summary>
        /// Same as LoginWithImplicitToken: it throws synchronously on every call.
        /// </summary>
        public Task<LoginCallResult> LoginWithIdToken(LoginArgs args)
        {
            throw new UnauthorizedAccessException("Implicit login disabled for security");
        }

        /// <summary>
        /// Cancels the current login operation if one is in progress.
        /// </summary>
        public void CancelLogin()
        {
            // Phase one cancels the running attempt without taking _authActionLock, so it can
            // reach an attempt that holds the lock. Phase two then blocks on the lock until that
            // attempt has finished and acts on the status it left behind. Both phases block the
            // calling thread.
            lock (_loginCancelationTokenSourceSyncRoot)
            {
                try
                {
                    if (_loginCancelationTokenSource != null)
                    {
                        // Exceptions from Cancel, including those raised by callbacks registered
                        // on the token, are logged and swallowed so the cleanup phase still runs.
                        _loginCancelationTokenSource.Cancel();
                        Logger.Info("Login cancellation initiated, waiting for completion...");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "login token cancellation failed");
                }
            }

            try
            {
                // Synchronous wait: the calling thread stays blocked until any Login,
                // AutoLoginWithSid or Logout in progress releases the lock.
                _authActionLock.Wait(nameof(CancelLogin));

                // If the attempt finished before the cancellation took effect, the user is
                // LoggedIn and is signed out again. Any in-progress status left here is only
                // logged.
                switch (_currentLoginState.Status)
                {
                    case LoginStatus.LoggedOut:
                        Logger.Info("User " + _deviceContext.CurrentUserSession?.RetrieveUserSID() + " logged out");
                        break;

                    case LoginStatus.LoggedIn:
                        Logger.Info("User " + _deviceContext.CurrentUserSession?.RetrieveUserSID() + " already logged in, quitting...");
                        // keepSession: true skips CancelAutoSignIn and the device logout, so the
                        // cached session and quick-login data stay for the next auto-login. The
                        // async logout is run synchronously to completion on this thread.
                        LogoutImpl(null, true).GetAwaiter().GetResult();
                        break;

                    default:
                        Logger.Warn($"Incorrect login state after {nameof(CancelLogin)}: {_currentLoginState.Status}");
                        break;
                }
            }
            finally
            {
                _authActionLock.Release(nameof(CancelLogin));
            }
        }

        /// <summary>
        /// The login type and user name are set before the SID lookup. GetClientSid runs outside
        /// any try here, so a missing process or a null SID throws to the caller instead of
        /// becoming a failed result.
        /// </summary>
        public async Task<LoginCallResult> AutoLogin(AutoLoginArgs args)
        {
            _currentLoginState.LoginType = LoginType.AutoMode;
            _deviceContext.UserName = args.userName;
            var clientProcSID = GetClientSid(args.clientPid);

            return await AutoLoginWithSid(clientProcSID, args.userPrincipalName);
        }

        /// <summary>
        /// Assigns the user to this device on the backend and records the user's SID as the session
        /// user once that succeeds. Network-level HttpClientExceptions are retried every 5 seconds
        /// with no limit. Other HttpClientExceptions and all other exceptions propagate, and
        /// cancelling the current login token ends the wait with an OperationCanceledException.
        /// </summary>
        private async Task AssignUserToDeviceWithRetryAsync(SmbWebApiClient smbApiClient, string userSid, string userEmail, string tenantId)
        {
            Logger.Trace($"AssignUserToDeviceWithRetryAsync called with userSid: {userSid}, userEmail: {userEmail}, tenantid: {tenantId}");
            // A missing principal name is replaced by a local address built from the tenant, so
            // the activation request always carries an email.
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
                    Logger.Trace("CurrentUserProfile.TenantId: " + tenantId + " deviceId: " + deviceId);
                    ActivationData activationData = new ActivationData() { Email = userEmail };
                    // The token is read from the shared field on each pass, so a CancelLogin aimed
                    // at the current attempt also stops this request.
                    UserIdInfo userIdInfo = await smbApiClient.AssignUserToDeviceAsync(tenantId, deviceId, activationData, _loginCancelationTokenSource.Token);
                    Logger.Info("AssignUserToDeviceAsync completed successfully with userId: " + userIdInfo.UserId);
                    _deviceContext.SetSessionUserSid(userSid);
                    return;
                }
                catch (HttpClientException ex)
                {
                    // Only network problems fall through to the retry below; an HTTP error
                    // response is rethrown at once.
                    if (!ex.NetworkIssue)
                    {
                        throw;
                    }
                }

                Logger.Warn("AssignUserToDevice failed due to network problems, retrying...");
                await Task.Delay(5000, _loginCancelationTokenSource.Token);
            }
        }

        /// <summary>
        /// Only logs idle transitions. Acting on idle time is left to the auto-logout service
        /// itself.
        /// </summary>
        private void AutoLogoutService_IdleStateChanged(object sender, IdleStateChangedEventArgs e)
        {
            try
            {
                Logger.Trace($"Idle state changed: IsIdle={e.IsIdle}, Duration={e.IdleDuration.TotalMinutes:F1} minutes");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error handling idle state change");
            }
        }

        /// <summary>
        /// Runs after every profile save. Errors are logged so a failure here cannot break the save
        /// notification chain.
        /// </summary>
        private void OnSettingsSaved(object sender, EventArgs eventArgs)
        {
            try
            {
                UpdateIdleMonitoringSettings();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating idle monitoring settings after profile change");
            }
        }

        /// <summary>
        /// Pushes changed sign-out-on-idle settings into the running auto-logout service. It does
        /// nothing unless the user is LoggedIn and the profile has SignOutOnIdle settings.
        /// </summary>
        private void UpdateIdleMonitoringSettings()
        {
            if (_currentLoginState.Status != LoginStatus.LoggedIn || _userProfileManager.CurrentUserProfile?.SignOutOnIdle == null)
            {
                return;
            }

            // Troubleshooting mode overrides the profile values. The service is restarted only
            // when the enabled flag or the timeout actually differs; for example, enabled with 15
            // minutes saved as enabled with 30 minutes triggers a restart, while saving the same
            // values does not.
            try
            {
                bool isEnabled;
                int idleTimeoutMinutes;

                // Overrides for testing
                if (Troubleshooting.IsEnabled())
                {
                    isEnabled = Troubleshooting.IdleMonitoringEnabled();
                    idleTimeoutMinutes = Troubleshooting.IdleTimeoutMinutes();
                }
                else
                {
                    isEnabled = _userProfileManager.CurrentUserProfile.SignOutOnIdle.SignOutOnIdleEnabled;
                    idleTimeoutMinutes = _userProfileManager.CurrentUserProfile.SignOutOnIdle.IdleTimeoutMinutes;
                }

                // Check if settings have actually changed
                if (_autoLogoutService.IsEnabled != isEnabled ||
                    _autoLogoutService.IdleTimeoutMinutes != idleTimeoutMinutes)
                {
                    // The new values are assigned before the background restart, so StartAsync
                    // runs with them. The restart is not awaited, which keeps the settings-saved
                    // callback from blocking on it.
                    Logger.Info($"Updating idle monitoring settings: IsEnabled={isEnabled}, IdleTimeoutMinutes={idleTimeoutMinutes}");

                    // Update the settings first
                    _autoLogoutService.IsEnabled = isEnabled;
                    _autoLogoutService.IdleTimeoutMinutes = idleTimeoutMinutes;

                    // Always restart the monitoring service with the new settings
                    Task.Run(async () =>
                    {
                        try
                        {
                            // Stop the existing monitoring and start fresh with new settings
                            await _autoLogoutService.StopAsync();
                            await _autoLogoutService.StartAsync();
                            Logger.Info("Idle monitoring service restarted with new settings");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Failed to restart idle monitoring service with new settings");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in UpdateIdleMonitoringSettings");
            }
        }

        /// <summary>
        /// Returns a task that completes once SDPV2Manager reports Disconnected, or a completed
        /// task when it is already disconnected. If the Disconnected event never arrives, the task
        /// never completes.
        /// </summary>
        private Task DisconnectSdpV2Async()
        {
            if (SDPV2Manager.ChannelState == ChannelState.Disconnected)
            {
                Logger.Trace("Already disconnected from sdpv2, exiting");
                return Task.CompletedTask;
            }

            TaskCompletionSource tcs = new TaskCompletionSource();
            Logger.Trace($"Subscribing to {nameof(SDPV2Manager)}.OnStateChange to wait for Disconnected state.");
            // The handler is attached before DisconnectGuarded is called, so a state change raised
            // during that call is not missed.
            SDPV2Manager.OnStateChange += OnStateChange;
            SDPV2Manager.DisconnectGuarded();
            return tcs.Task;

            // The local handler removes itself on Disconnected. TrySetResult tolerates a second
            // Disconnected event if one arrives before the removal takes effect.
            void OnStateChange(object sender, ChannelState state)
            {
                Logger.Trace($"OnStateChange event received: {state}");
                if (state == ChannelState.Disconnected)
                {
                    Logger.Trace($"{nameof(SDPV2Manager)} reached Disconnected state. Unsubscribing event handler and completing task.");
                    SDPV2Manager.OnStateChange -= OnStateChange;
                    tcs.TrySetResult();
                }
            }
        }

        /// <summary>
        /// Returns the "user change blocked" login error and leaves both device and login state
        /// unchanged.
        /// </summary>
        private LoginCallResult HandleTenantSwitchAttempt(string currentUserSid, string foundUserSid)
        {
            Logger.Info("Switch user reassignment is disabled by feature flag. User switch detected from " + currentUserSid + " to " + foundUserSid);

            return FailedLoginResult(NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginRejectedTitle, NotificationMessageKeys.LoginRejectedUserChangeBlockedMessage));
        }

        /// <summary>
        /// Auto sign-in for the Windows user identified by clientProcSid. It first tries to restore
        /// an active pre-login session. Otherwise it initializes configuration for the SID,
        /// short-circuits when the same user is already signed in, and refreshes the cached SDP
        /// session. Without a usable session it falls back to device login or user reassignment. A
        /// cached session leads to AfterLogin and success; every fallback path reports failure even
        /// when background connection work was started.
        /// </summary>
        public async Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier clientProcSid, string userPrincipalName)
        {
            CancellationTokenSource loginTokenSource = null;
            try
            {
                // Create a new cancellation token source for this login attempt
                lock (_loginCancelationTokenSourceSyncRoot)
                {
                    _loginCancelationTokenSource = loginTokenSource = new CancellationTokenSource();
                }

                await _authActionLock.WaitAsync(nameof(AutoLoginWithSid));

                // Checked inside the try, so the finally still releases the lock and clears this
                // attempt's token source.
                if (clientProcSid == null)
                {
                    Logger.Error("AutoLoginWithSid called with null clientProcSid");
                    return FailedLoginResult();
                }

                // Check if there's a pre-login session (PLAP) before attempting normal auto-login
                // This must be checked AFTER acquiring the lock to ensure sequential processing
                // and prevent race conditions with other concurrent login/logout operations
                if (_preLoginSessionService.HasActivePreLoginSession())
                {
                    // A restore reports its own result; only the generic exception branch below
                    // continues to the normal auto-login path.
                    var state = _preLoginSessionService.GetPreLoginState();
                    Logger.Info("[PreLogin] Detected active pre-login session, restoring for user " + clientProcSid.Value);
                    // Log the pre-login state details for debugging
                    Logger.Trace("[PreLogin] Pre-login backend UserId: " + state.UserId + ", TenantId: " + state.UserProfile?.TenantId);

                    // Stays null only when the generic catch ran, which is the signal to continue
                    // with normal auto-login after the finally.
                    LoginCallResult? restoreResult = null;

                    try
                    {
                        // Get all configuration manager data before reinitializing the config manager
                        Logger.Trace("[PreLogin] Getting all configuration manager data before reinitialization");
                        var allConfigurations = _configurationManager.GetAllConfigurations();

                        // Reinitialize config manager for the Windows user
                        _configurationManager.Initialize(state.UserProfile?.TenantId, _deviceContext?.InstallationId, "00000000", clientProcSid.Value);

                        // Update all configuration data after reinitializing the config manager
                        Logger.Trace("[PreLogin] Updating all configuration manager data after reinitialization");
                        _configurationManager.UpdateAllConfigurations(allConfigurations);

                        // Restore the pre-login session for the Windows user
                        await ApplyPreLoginSessionAsync(state, clientProcSid.Value, _loginCancelationTokenSource.Token);

                        // Delete old config manager working directory from the staging process (best-effort)
                        try
                        {
                            // The path is the service app-data directory combined with this
                            // process's own account SID. If that SID is null, Path.Combine throws
                            // ArgumentNullException, which the catch below logs.
                            var windowsSid = WindowsIdentity.GetCurrent()?.User?.Value;
                            var oldConfigManagerWorkingDirectory = Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), windowsSid);
                            _fileSystem.DeleteDirectory(oldConfigManagerWorkingDirectory);
                        }
                        catch (Exception cleanupEx)
                        {
                            Logger.Warn("[PreLogin] Failed to delete old config manager working directory: " + cleanupEx.Message);
                        }

                        Logger.Info("[PreLogin] Session restoration completed successfully");
                        Logger.Trace("[PreLogin] Clearing PreLogin mode");
                        // Pre-login mode is also cleared in the finally block, so this call and
                        // that one both run on success.
                        await VpnClient.SetPreLoginMode(false);

                        // NewSdpChannelOpened is false, unlike SuccessfulLoginResult, because the
                        // restore reuses the channel from the pre-login phase; IsPreLoginRestore
                        // marks the result as coming from that path.
                        restoreResult = new LoginCallResult()
                        {
                            LoginSucceeded = true,
                            NewSdpChannelOpened = false,
                            IsPreLoginRestore = true
                        };
                    }
                    catch (OperationCanceledException)
                    {
                        // User switch or other cancellation - this is expected, not an error
                        Logger.Warn("[PreLogin] Session restoration cancelled by user (during user switch)");
                        // Clean up any partial login state that may have been set
                        ResetToLoggedOut();
                        restoreResult = FailedLoginResult();
                    }
                    catch (DpcCheckFailedExceptionWeb dpcEx)
                    {
                        Logger.Error(dpcEx, "[PreLogin] DPC check failed during PLAP restore");

                        // Clean up any partial login state that may have been set
                        ResetToLoggedOut();

                        restoreResult = FailedLoginResult(dpcEx);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "[PreLogin] Failed to restore pre-login session, falling back to normal login");

                        // Clean up any partial login state that may have been set
                        ResetToLoggedOut();
                        // Don't return failure - fall through to normal login flow
                    }
                    finally
                    {
                        // Always clean up pre-login state, regardless of success or failure
                        // Ensure PreLogin mode is disabled
                        try
                        {
                            Logger.Trace("[PreLogin] Clearing PreLogin mode in finally block");
                            await VpnClient.SetPreLoginMode(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "[PreLogin] Failed to clear PreLogin mode");
                        }
                        // Runs on every outcome, including the fall-through case, so a failed
                        // restore is not attempted again by the next auto-login.
                        _preLoginSessionService.ClearPreLoginState();
                    }

                    if (restoreResult != null)
                    {
                        return restoreResult;
                    }
                }

                GlobalConfig globalConfig;

                // The SID is assigned before UserConfig is read, so the tenant comes from this
                // user's config. An empty tenant falls back to the device's OriginalTenantId.
                _userConfigManager.Sid = clientProcSid.Value;
                var tenantId = _userConfigManager?.UserConfig?.TenantId;
                if (string.IsNullOrEmpty(tenantId))
                {
                    Logger.Info("UserConfig TenantId is empty, falling back to OriginalTenantId for config manager initialization.");
                    tenantId = _deviceContext?.OriginalTenantId;
                }
                // The configuration manager is initialized for this SID before any other step of
                // normal auto-login. AfterLogin or the fallback paths may initialize it again with
                // the final tenant.
                _configurationManager.Initialize(tenantId, _deviceContext?.InstallationId, "00000000", clientProcSid.Value);

                _globalConfigManager.Sid = clientProcSid.Value;
                // The SID is assigned before GlobalConfig is read, matching the user config above.
                // A null global config leaves the web API endpoint and interval unchanged.
                globalConfig = _globalConfigManager.GlobalConfig;

                if (globalConfig != null)
                {
                    WebApi.AgentConfigEndpointUrl = globalConfig.AgentConfigEndpointUrl;
                    WebApi.AgentConfigCheckInterval = globalConfig.AgentConfigCheckInterval;
                    _serviceClient.SetAgentConfigCheckInterval(globalConfig.AgentConfigCheckInterval);
                }

                if (globalConfig != null)
                {
                    // The UI gets support and help links from global config only when no app
                    // config with a live-chat URL has been received yet.
                    if (WebApi.AppConfig?.LiveChatUrl == null)
                    {
                        SvcToUiCallbacks.OnAppConfigReceived(new SdpAppConfig
                        {
                            LiveChatUrl = globalConfig.LiveChatUrl,
                            HideLiveChatUrl = globalConfig.HideLiveChatUrl,
                            KnowledgeBaseUrl = globalConfig.KnowledgeBaseUrl,
                            HideKnowledgeBase = globalConfig.HideKnowledgeBase,
                            SupportPhones = globalConfig.SupportPhones,
                            HideSupportPhones = globalConfig.HideSupportPhones
                        });
                    }
                }

                // The SID comparison ignores case. When the same user is already signed in, only
                // the VPN launch runs, with ConnectOnLaunch defaulting to false, and the login
                // counts as successful without opening a new channel.
                if (_currentLoginState.Status == LoginStatus.LoggedIn)
                {
                    if (string.Equals(_currentLoginState.Sid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("Launch from AutoLoginWithSid");
                        await VpnClient.Launch(_userProfileManager.CurrentUserProfile?.ConnectOnLaunch?.Value ?? false);
                        _currentLoginState.LoginType = LoginType.AutoMode;
                        return new LoginCallResult()
                        {
                            LoginSucceeded = true,
                            NewSdpChannelOpened = false
                        };
                    }

                    // A different Windows user forces a full sign-out (keepSession: false) before
                    // this user's login continues below.
                    Logger.Error("Login called with other user still logged in. Forcing complete sign out...");
                    await LogoutImpl(NotificationResourceHelper.CreateLogoutNotification(NotificationTitleKeys.LogoutReplacedTitle, NotificationMessageKeys.LogoutReplacedMessage),
                        keepSession: false);
                }

                // The private overload returns null instead of throwing when the profile cannot be
                // loaded. It also sets _currentLoginState.Sid to this SID.
                ProfileHost userSession = CreateUserSessionAndLoadProfile(clientProcSid);

                if (userSession == null)
                {
                    return FailedLoginResult();
                }

                await _tenantAndUserSwitchService.HasTenantProtectionAsync();
                _wifiSecurityService.SetWifiServiceState(_userConfigManager.UserConfig.IsWifiSecurityEnabled);

                Session sdpSession = null;
                // Defaults to TransientError, so when the quick-login branch is skipped the
                // session stays null and the fallback path below runs.
                SessionRefreshOutcome refreshOutcome = SessionRefreshOutcome.TransientError;
                // Quick login needs auto sign-in not cancelled by a prior full logout, plus a
                // cached session, a known tenant and QuickLoginEnabled on the profile;
                // LogoutDeviceAsync turns QuickLoginEnabled off.
                if (!_deviceContext.CancelAutoSignIn &&
                    _userProfileManager.CurrentUserProfile.SdpSession != null &&
                    _userProfileManager.CurrentUserProfile.TenantId != null &&
                    _userProfileManager.CurrentUserProfile.QuickLoginEnabled)
                {
                    var smbApiClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);
                    // The device context is configured with whatever session came back, including
                    // null, while token updates are locked.
                    _deviceContext.LockTokensForUpdate();

                    try
                    {
                        (sdpSession, refreshOutcome) = await RefreshSessionAsync(smbApiClient,
                            _userProfileManager.CurrentUserProfile.SdpSession, clientProcSid,
                            _loginCancelationTokenSource.Token);
                        _deviceContext.Configure(_userProfileManager.CurrentUserProfile.TenantId, sdpSession);
                        _sdpTokensRefreshService.UpdateSession(sdpSession);
                    }
                    finally
                    {
                        _deviceContext.UnlockTokensForUpdate();
                    }

                    // Detect tenant switch: compare the newly resolved tenant from the session with the persisted one
                    var previousTenantId = _userProfileManager.CurrentUserProfile.TenantId;
                    var newTenantId = _tenantTokenHandler.GetTenantName();
                    if (!string.IsNullOrEmpty(newTenantId) && newTenantId != previousTenantId)
                    {
                        Logger.Warn("Tenant switch detected: " + previousTenantId + " -> " + newTenantId);
                        SDPV2Manager.SetApiEventsProcessing(true);
                        Logger.Info("SDPV2EventsProcessing enabled due to tenant switch.");
                    }

                    // A persistent refresh failure ends the login with "sign in required" when the
                    // tenant is unchanged or unknown. With a switched tenant it falls through,
                    // because the null session sends it into the device-login path below.
                    if (refreshOutcome == SessionRefreshOutcome.PersistentError)
                    {
                        // Cached session is missing or expired and the tenant did not change: the user must sign in again
                        if (string.IsNullOrEmpty(newTenantId) || newTenantId == previousTenantId)
                        {
                            Logger.Info("AutoLogin: cached session refresh failed; user must sign in again.");
                            ResetToLoggedOut();
                            return FailedLoginResult(NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.SignInRequiredTitle, NotificationMessageKeys.SignInRequiredMessage));
                        }
                    }
                }

                // No session or no tenant: this attempt does not sign in. Device login and
                // reassignment below only prepare background connectivity, and the method then
                // returns a failed result.
                if (sdpSession == null || _userProfileManager.CurrentUserProfile.TenantId == null)
                {
                    // RefreshSessionAsync may have set LoggingIn through its CheckingCredentials
                    // message, so the state is reset before the device-login attempt.
                    if (GetIpcLoginState() == LoginStatus.LoggingIn)
                    {
                        ResetToLoggedOut();
                    }
                    bool processed = await _tenantTokenHandler.SendDeviceLoginAsync(clientProcSid.Value, _loginCancelationTokenSource.Token, userPrincipalName);
                    Logger.Trace($"processed result: {processed}");
                    // When device login was processed, configuration is reinitialized for the
                    // device's tenant and SDPV2 connects in the background; the discarded task is
                    // not awaited.
                    if (processed)
                    {
                        _configurationManager.Initialize(_deviceContext?.TenantId, _deviceContext?.InstallationId, "00000000", clientProcSid.Value);
                        await SDPV2Manager.Configure(_deviceContext.TenantId);
                        _ = SDPV2Manager.EnsureSdpV2Connected();
                    }
                    else if (_deviceContext.SessionUserSid == clientProcSid.Value)
                    {
                        Logger.Trace("User is the same (" + clientProcSid.Value + "), skipping reassign api call.");
                    }
                    else
                    {
                        // The device context is cleared of tenant and session, and the original
                        // tenant is used to check certificates.
                        _deviceContext.Configure(null, null);
                        string originalTenantId = _deviceContext.OriginalTenantId;
                        if (string.IsNullOrEmpty(originalTenantId))
                        {
                            Logger.Warn("No tenant available for certificates check");
                            return FailedLoginResult();
                        }

                        CertificateUpdateResult certificateUpdateResult = _deviceContext.CheckAndLoadCertificates(originalTenantId);
                        Logger.Trace($"CheckAndLoadCertificates result: {certificateUpdateResult} for tenantId: {originalTenantId}");
                        // Only a fresh certificate download can lead to reassignment. Any other
                        // result goes straight to the failed result below.
                        if (certificateUpdateResult == CertificateUpdateResult.Downloaded)
                        {
                            // Reassignment is considered only when a different, non-empty session
                            // user is recorded; the comparison ignores case.
                            if (string.IsNullOrEmpty(_deviceContext.SessionUserSid) || string.Equals(_deviceContext.SessionUserSid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Trace("No previous user or same user (" + clientProcSid.Value + ") after refresh; skipping switch-user.");
                            }
                            else
                            {
                                Logger.Trace($"IsSwitchUserEnabled value: {IsSwitchUserEnabled}");
                                // When the switch-user policy is off, the attempt is rejected with
                                // the "user change blocked" error instead of reassigning.
                                if (!IsSwitchUserEnabled)
                                {
                                    return HandleTenantSwitchAttempt(_deviceContext.SessionUserSid, clientProcSid.Value);
                                }
                                Logger.Info($"Switch user reassignment is enabled. Proceeding with automatic user reassignment from {_deviceContext.SessionUserSid} to {clientProcSid.Value}.");

                                // The channel is closed when it is opened or connecting, and the
                                // code then waits for the close with no timeout or cancellation
                                // before disconnecting SDPV2.
                                if (_sdpChannel.State == SdpChannelState.Opened || _sdpChannel.State == SdpChannelState.Connecting)
                                {
                                    _sdpChannel.TriggerClose();
                                }
                                _sdpChannel.WaitForCloseIndefinitely(default);

                                try
                                {
                                    Logger.Trace("Disconnecting from SDP V2 during auto login");
                                    await DisconnectSdpV2Async();
                                    Logger.Trace("Disconnect call to SDP V2 manager completed, waiting for Disconnected event...");
                                }
                                catch (Exception disconnectEx)
                                {
                                    Logger.Error(disconnectEx, "Error while disconnecting from SDP V2 during auto login");
                                }

                                // Reassignment retries network failures until it succeeds or the
                                // attempt is cancelled. After it succeeds, configuration and SDPV2
                                // are set up for the original tenant.
                                var smbApiClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);
                                await AssignUserToDeviceWithRetryAsync(smbApiClient, clientProcSid.Value, userPrincipalName, originalTenantId);
                                _configurationManager.Initialize(originalTenantId, _deviceContext?.InstallationId, "00000000", clientProcSid.Value);
                                await SDPV2Manager.Configure(originalTenantId);
                                _ = SDPV2Manager.EnsureSdpV2Connected();
                            }
                        }
                    }

                    // Reached by every fallback branch, including a processed device login and a
                    // completed reassignment.
                    return FailedLoginResult();
                }

                // Auto-login passes cleanCertificates false, so existing tenant certificates are
                // kept.
                await AfterLogin(userSession, sdpSession, _userProfileManager.CurrentUserProfile.TenantId, _userProfileManager.CurrentUserProfile.UserName);
                _currentLoginState.LoginType = LoginType.AutoMode;
                // Recorded only after AfterLogin succeeds; the fallback path compares later
                // attempts against this value.
                _deviceContext.SetSessionUserSid(clientProcSid.Value);
                return SuccessfulLoginResult();
            }
            catch (DpcCheckFailedExceptionWeb dpcEx)
            {
                _currentLoginState.LoginType = LoginType.NotDefined;
                Logger.Error("DPC Check Failed, Login Cancelled Exception:" + dpcEx.Message);
                ResetToLoggedOut();
                return FailedLoginResult(dpcEx);
            }
            catch (Exception ex)
            {
                // Unlike the DPC branch, this leaves the status alone. AfterLogin's finally has
                // already set LoggedOut if the failure happened there.
                _currentLoginState.LoginType = LoginType.NotDefined;
                return FailedLoginResult(ex);
            }
            finally
            {
                _authActionLock.Release(nameof(AutoLoginWithSid));
                lock (_loginCancelationTokenSourceSyncRoot)
                {
                    if (_loginCancelationTokenSource == loginTokenSource)
                    {
                        _loginCancelationTokenSource = null;
                    }
                }
            }
        }

        /// <summary>
        /// SwgEnabled is refreshed on every call. The DPC result is refreshed only while not
        /// LoggedOut: Compliant maps to true, NonCompliant to false, and any other status or a
        /// missing result to null. The shared instance itself is returned.
        /// </summary>
        public Task<LoginState> GetLoginStatus()
        {
            _currentLoginState.SwgEnabled = _deviceContext?.IsSwgEnabled ?? false;

            if (_currentLoginState.Status != LoginStatus.LoggedOut)
            {
                _currentLoginState.DpcCheckSucceeded = DpcService?.GetLastCheckResult()?.ComplianceStatus switch
                {
                    DPCComplianceStatus.Compliant => true,
                    DPCComplianceStatus.NonCompliant => false,
                    _ => (bool?)null
                };
            }
            return Task.FromResult(_currentLoginState);
        }

        /// <summary>
        /// Passes the idle time to the idle time provider.
        /// </summary>
        /// <param name="idleTime"></param>
        public Task UpdateIdleTimeAsync(TimeSpan idleTime)
        {
            // Provider errors are logged, and the method always returns a completed task.
            try
            {
                _idleTimeProvider.UpdateIdleTimeFromProvider(idleTime);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to update idle time in provider");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Moves the status to LoggingIn (which marks the provider NotReady on the first
        /// transition), stores the resource key for the step, and notifies listeners.
        /// </summary>
        private void SetLoginProgressMessage(ProgressMessageKeys progressMessageKeys)
        {
            SetIpcLoginState(LoginStatus.LoggingIn);
            _currentLoginState.ProgressMessage = NotificationResourceHelper.ToResourceKey(progressMessageKeys);
            NotifyLoginStatusChanged(_currentLoginState);
        }

        /// <summary>
        /// The logout counterpart of SetLoginProgressMessage. The first call during a logout moves
        /// the status to LogginOut.
        /// </summary>
        private void SetLogoutProgressMessage(ProgressMessageKeys progressMessageKeys)
        {
            SetIpcLoginState(LoginStatus.LogginOut);
            _currentLoginState.ProgressMessage = NotificationResourceHelper.ToResourceKey(progressMessageKeys);
            NotifyLoginStatusChanged(_currentLoginState);
        }

        /// <summary>
        /// Registers device certificates for the tenant, retrying every 5 seconds, and reports
        /// start and end events. It returns the update result or throws the wrapped exception.
        /// </summary>
        private async Task<CertificateUpdateResult> CheckAndGenerateCertificates(string tenantId, CancellationToken cancellationToken)
        {
            _settingsEventReporter.ReportEvent(ReportingEventV2.BuildLoginDeviceRegisterStartEvent(DateTime.UtcNow));

            // Only failures that carry an HTTP status count as attempts. The 1st through 3rd such
            // failures retry, and the 4th throws (attempt reaches 3). Network failures retry
            // without limit until the token is cancelled.
            int attempt = 0;
            var backoff = new IncrementalBackoffTracker(60000L);
            while (true)
            {
                // Cancellation is checked before every try and during the delay, so CancelLogin
                // stops the loop between attempts.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    CertificateUpdateResult updateResult = _deviceContext.CheckAndGenerateCertificates(tenantId);
                    _settingsEventReporter.ReportEvent(ReportingEventV2.BuildLoginDeviceRegisterEndEvent(DateTime.UtcNow));
                    return updateResult;
                }
                catch (Exception ex)
                {
                    // Every exception is wrapped, so FailedLoginResult later maps it to the
                    // certificate-registration error.
                    SdpChannelCertRegException certRegEx = new SdpChannelCertRegException(ex);
                    if (!certRegEx.HttpStatus.HasValue)
                    {
                        Logger.Warn("Register device certificate failed due to network problems, retrying");
                        // The backoff tracker decides when a connectivity problem has lasted long
                        // enough to tell the session handler.
                        if (backoff.TryNotifyConnectivityIssue())
                        {
                            _sessionHandler?.OnCertificateRegistrationNoConnectivity();
                        }
                    }
                    else
                    {
                        if (attempt >= 3)
                        {
                            Logger.Warn("Failed to register device certificate after maximum retries. Signing out...");
                            _settingsEventReporter.ReportEvent(ReportingEventV2.BuildLoginDeviceRegisterFailedEvent(
                                DateTime.UtcNow, ErrorExtractor.Get(LoginReportError.PLAPSocket)));
                            throw certRegEx;
                        }

                        Logger.Warn("Failed to register device certificate, retrying.");
                        attempt++;
                        backoff.MarkHttpOrTransientRetry();
                    }
                }

                await Task.Delay(5000, cancellationToken);
            }
        }

        /// <summary>
        /// Do what is needed after login. It is called both after a successful manual login and after a successful
        /// auto login because of the agent's auto start when the computer is restarted.
        /// </summary>
        internal virtual async Task AfterLogin(ProfileHost userSession, Session sdpSession, string tenantId, string userName, bool cleanCertificates = false)
        {
            // Shared tail of manual login and cached-session auto-login; the steps run in order.
            // Until the status becomes LoggedIn near the end, any exception falls to the finally
            // block, which returns the state to LoggedOut.
            try
            {
                // Profile data tied to another tenant is reset before the new tenant and user name
                // are written to the profile.
                _userProfileManager.ResetOnTenantSwitch(tenantId);
                _userProfileManager.CurrentUserProfile.TenantId = tenantId;
                _userProfileManager.CurrentUserProfile.UserName = userName;
                SetLoginProgressMessage(ProgressMessageKeys.CheckingCertificates);

                // A failed file-integrity check is only logged and does not stop the login.
                if (!FileIntegrityValidation.ValidateFiles(out string inconsistentFiles))
                {
                    Logger.Warn("File integrity check failed, inconsistencies found:");
                    Logger.Warn(inconsistentFiles);
                }

                SetLoginProgressMessage(ProgressMessageKeys.ApplyingConfiguration);

                // When no service is injected, the version is null and the log prints "null".
                _deviceContext.FireflyVersion = _fireflyService?.GetVersion();
                Logger.Trace("Firefly version: " + (_deviceContext.FireflyVersion ?? "null"));

                // Both channels are configured for the tenant before certificates are cleaned or
                // registered.
                _sdpChannel.Configure(_deviceContext, tenantId);
                await SDPV2Manager.Configure(tenantId);

                if (cleanCertificates)
                {
                    Logger.Trace("Clean certificates");
                    _deviceContext.ClearTenantCerts();
                }

                // The update result is not used; a registration failure throws out of AfterLogin.
                await CheckAndGenerateCertificates(tenantId, _loginCancelationTokenSource.Token);

                // Initialized from the device context's tenant after certificate registration, for
                // the user SID of this session.
                _configurationManager.Initialize(_deviceContext?.TenantId, _deviceContext?.InstallationId, "00000000", userSession?.RetrieveUserSID());

                SetLoginProgressMessage(ProgressMessageKeys.FinalizingSetup);
                // The channel must be connected and answering before the DPC wait. A NonCompliant
                // result closes the channel and throws DpcCheckFailedExceptionWeb.
                await ConnectSdpChannelAsync(default);
                await SdpChannelAwaiter.WhenIAmAlive(_sdpChannel);
                await EnableSdpEvents(_loginCancelationTokenSource.Token);

                // The session is stored in protected form, and quick login is enabled so a later
                // AutoLoginWithSid can try to reuse it.
                _userProfileManager.CurrentUserProfile.ProtectedSdpSession =
                    StringProtection.Protect(_deviceContext.SdpSession.ToString());
                _userProfileManager.CurrentUserProfile.QuickLoginEnabled = true;

                _userProfileManager.SaveSettings2(false, false);

                if (!_userProfileManager.CurrentUserProfile.SignedInAtLeastOnce)
                {
                    _userProfileManager.CurrentUserProfile.SignedInAtLeastOnce = true;
                }
                _userProfileManager.SaveSettings2(true, false);
                _signInObserver?.OnAfterSignIn();

                _deviceContext.CurrentUserSession = userSession;

                try
                {
                    // The static workspace is deleted when it belongs to another tenant. A failure
                    // is only logged.
                    if (DorlaTorProcess.GetStaticWorkspace() !=
                        _userProfileManager.CurrentUserProfile.TenantId)
                    {
                        DorlaTorProcess.DeleteStaticWorkspace();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Delete static workspace failed. Exception:" + e.Message);
                }

                // The IP placeholder is always logged as "Unknown".
                Logger.Info("Login succeded. Current user sid: {0}, Ip:{1}, Country Code: {2}, Region: {3}",
                    userSession.RetrieveUserSID(), "Unknown", _deviceContext.CountryCode, _deviceContext.TimeZone);

                Logger.Info(LogIdentity.Login(7) + "Login Finished successfully");
                // From here the finally block leaves the state alone, even if a later step throws.
                SetIpcLoginState(LoginStatus.LoggedIn);
                _currentLoginState.TenantId = _userProfileManager.CurrentUserProfile.TenantId;
                _currentLoginState.UserName = _userProfileManager.CurrentUserProfile.UserName;
                _currentLoginState.ProgressMessage = string.Empty;
                _currentLoginState.Sid = userSession.RetrieveUserSID();
                NotifyLoginStatusChanged(_currentLoginState);

                try
                {
                    // Wi-Fi security runs only when auto Wi-Fi security is on and always-on is
                    // off. Any error, such as a missing value, turns it off.
                    bool alwaysOnConnectOnLaunchEnabled = _userProfileManager.CurrentUserProfile.AlwaysOnEnabled.Value;
                    _wifiSecurityService.SetWifiServiceState(
                        _userProfileManager.CurrentUserProfile.AutoWifiSecurity.Value && !alwaysOnConnectOnLaunchEnabled);
                }
                catch (Exception e)
                {
                    _wifiSecurityService.SetWifiServiceState(false);
                    Logger.Error(e, "Error setting wifi service state after login");
                }

                // Both notification rounds start now and are not awaited. The "login" provider
                // becomes Ready only after both finish, whether they succeed or fail.
                var sessionStartingTask = ForEachUserSessionAwareAsync(userSessionAware => userSessionAware.OnSessionStarting(userSession));
                var sessionStartedTask = ForEachUserSessionAwareAsync(userSessionAware => userSessionAware.OnSessionStarted(userSession));

                // Start idle monitoring
                try
                {
                    // Troubleshooting overrides apply here as in UpdateIdleMonitoringSettings. A
                    // failure to start idle monitoring is logged and does not undo the login.
                    if (Troubleshooting.IsEnabled())
                    {
                        _autoLogoutService.IsEnabled = Troubleshooting.IdleMonitoringEnabled();
                        _autoLogoutService.IdleTimeoutMinutes = Troubleshooting.IdleTimeoutMinutes();
                    }
                    else
                    {
                        _autoLogoutService.IsEnabled = _userProfileManager.CurrentUserProfile.SignOutOnIdle.SignOutOnIdleEnabled;
                        _autoLogoutService.IdleTimeoutMinutes = _userProfileManager.CurrentUserProfile.SignOutOnIdle.IdleTimeoutMinutes;
                    }
                    await _autoLogoutService.StartAsync();
                    Logger.Info($"Idle monitoring service started successfully: IsEnabled={_autoLogoutService.IsEnabled}, IdleTimeoutMinutes={_autoLogoutService.IdleTimeoutMinutes}");
                }
                catch (Exception autoLogoutEx)
                {
                    Logger.Error(autoLogoutEx, "Failed to start idle monitoring service");
                }

                // Trusted-network settings come from the service-wide settings, and LogoutImpl
                // clears them again.
                _trustedNetworkHandler.UpdateTrustedNetworks(ServiceSettings.Instance.TrustedWiredNetworks);
                _trustedNetworkHandler.UpdateTrustedWiredNetworkEnabled(ServiceSettings.Instance.TrustedWiredNetworksEnabled);
                _ = Task.WhenAll(sessionStartingTask, sessionStartedTask).ContinueWith(_ =>
                    _connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready));
            }
            finally
            {
                // Clears a partial login without notifying listeners: LoggedOut, NotDefined, and
                // the provider marked Ready.
                if (GetIpcLoginState() != LoginStatus.LoggedIn)
                {
                    SetIpcLoginState(LoginStatus.LoggedOut);
                    _currentLoginState.LoginType = LoginType.NotDefined;
                    _connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
                }
            }
        }

        /// <summary>
        /// Waits for the DPC result unless the current login type skips the check. Pending,
        /// Compliant and Disabled let the login continue. NonCompliant closes the channel and
        /// throws; any other status leaves the switch without action.
        /// </summary>
        public async Task EnableSdpEvents(CancellationToken cancellationToken = default)
        {
            if (await IsSecurityCheckNotNeededForSpecificSignIn())
            {
                Logger.Info("DPC check not required for Login With Implicit Token");
                return;
            }

            SetLoginProgressMessage(ProgressMessageKeys.CheckingDeviceSecurity);
            Logger.Info("Waiting for DPC result...");
            var dpcResult = await DpcService.WaitForResultAsync(cancellationToken);
            Logger.Info($"DPC result during login: {dpcResult.ComplianceStatus}");
            switch (dpcResult.ComplianceStatus)
            {
                case DPCComplianceStatus.Pending:
                case DPCComplianceStatus.Compliant:
                case DPCComplianceStatus.Disabled:
                    SetLoginProgressMessage(ProgressMessageKeys.DeviceSecurityVerified);
                    break;
                case DPCComplianceStatus.NonCompliant:
                    _sdpChannel.TriggerClose();
                    throw new DpcCheckFailedExceptionWeb(dpcResult.Message);
            }
        }

        /// <summary>
        /// Raises the public event, then calls the callback. LoggingIn turns off SDPV2 API event
        /// processing; LoggedOut turns it back on and stops token refresh.
        /// </summary>
        private void NotifyLoginStatusChanged(LoginState loginState)
        {
            LoginStatusChanged?.Invoke(loginState);
            _loginSvcCallback.OnLoginStatusChanged(loginState);

            if (loginState.Status == LoginStatus.LoggingIn)
            {
                Logger.Info("User logged in");
                SDPV2Manager.SetApiEventsProcessing(false);
            }
            if (loginState.Status == LoginStatus.LoggedOut)
            {
                Logger.Info("User logged out");
                SDPV2Manager.SetApiEventsProcessing(true);
                _sdpTokensRefreshService.Stop();
            }
        }

        /// <summary>
        /// Decides locally whether the cached session can be used. With no refresh token, an
        /// expired TCP token gives PersistentError and otherwise Success. A valid refresh token
        /// gives null, meaning refresh online. An expired refresh token gives PersistentError.
        /// </summary>
        internal static SessionRefreshOutcome? GetRefreshOutcome(Session sdpSession)
        {
            if (sdpSession.HasNoRefreshToken())
            {
                return sdpSession.HasTcpTokenExpired() ? SessionRefreshOutcome.PersistentError : SessionRefreshOutcome.Success;
            }

            if (!sdpSession.HasRefreshTokenExpired())
            {
                return null;
            }

            return SessionRefreshOutcome.PersistentError;
        }

        /// <summary>
        /// Maps HTTP errors from SDP token refresh to preLogin/login handling decisions.
        /// </summary>
        /// <param name="ex">The exception from the token refresh API call.</param>
        /// <returns>Token refresh failure type for preLogin and login logic.</returns>
        internal static SessionRefreshOutcome ClassifyHttpFailure(HttpClientException ex)
        {
            // For example, 503 and 429 give TransientError, while 401, 404 or no status at all
            // give PersistentError.
            if (ex.HttpStatus.HasValue)
            {
                // Server errors (5xx) or rate limiting (429) - transient issues
                if ((int)ex.HttpStatus.Value >= 500 || ex.HttpStatus.Value == HttpStatusCode.TooManyRequests)
                {
                    return SessionRefreshOutcome.TransientError;
                }
            }

            // 401/403 or other client errors - likely credentials/config issue
            return SessionRefreshOutcome.PersistentError;
        }

        /// <summary>
        /// Turns a cached session string into a usable session. It returns a session only with
        /// Success and returns null for every error outcome.
        /// </summary>
        private async Task<(Session, SessionRefreshOutcome)> RefreshSessionAsync(SmbWebApiClient smbApiClient,
            string previousSdpSession, SecurityIdentifier clientProcSid, CancellationToken cancellationToken)
        {
            try
            {
                // A missing cached session counts as transient, not persistent, so
                // AutoLoginWithSid does not show "sign in required" for it.
                if (previousSdpSession == null)
                {
                    return (null, SessionRefreshOutcome.TransientError);
                }

                var session = Session.Parse(previousSdpSession);

                // When a local verdict exists, no network call is made. A Success verdict returns
                // the parsed session unchanged.
                SessionRefreshOutcome? outcome = GetRefreshOutcome(session);
                if (outcome.HasValue)
                {
                    return (outcome.Value == SessionRefreshOutcome.Success ? session : null, outcome.Value);
                }

                // The progress message also moves the status to LoggingIn.
                SetLoginProgressMessage(ProgressMessageKeys.CheckingCredentials);

                var sw = new Stopwatch();
                // When the loop ends because cancellation was requested, or the delay throws on
                // cancellation and the catch logs it, the result is TransientError.
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        return (smbApiClient.RefreshTokens(session, true), SessionRefreshOutcome.Success);
                    }
                    catch (HttpClientException ex)
                    {
                        // An HTTP error response ends the loop at once with its classified
                        // outcome; only network-level failures reach the retry below.
                        if (!ex.NetworkIssue)
                        {
                            var failureType = ClassifyHttpFailure(ex);
                            Logger.Warn($"Token refresh failed (HTTP {ex.HttpStatus}); outcome: {failureType}.");
                            return (null, failureType);
                        }

                        Logger.Warn("Refreshing authentication tokens failed due to network problems, retrying in 5 seconds...");

                        // The first network failure starts the stopwatch. A later failure at 60
                        // seconds or more notifies the handler and restarts the clock, so with
                        // 5-second retries a notice comes roughly once a minute.
                        if (!sw.IsRunning)
                        {
                            sw.Start();
                        }
                        else if (sw.ElapsedMilliseconds >= 60000)
                        {
                            _sessionHandler?.OnTokenRefreshNoConnectivity();
                            sw.Restart();
                        }
                    }

                    await Task.Delay(5000, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Parse errors and cancellation land here and are reported as TransientError.
                Logger.Warn(ex, "Error restoring session");
            }
            return (null, SessionRefreshOutcome.TransientError);
        }

        /// <summary>
        /// Looks up the SID owning the client process, then throws when the profile cannot be
        /// loaded, so callers never receive null.
        /// </summary>
        public ProfileHost CreateUserSessionAndLoadProfile(int pid)
        {
            var sid = GetClientSid(pid);
            ProfileHost userSession = CreateUserSessionAndLoadProfile(sid);

            if (userSession == null)
            {
                throw new Exception($"Cannot create user session for pid {pid}");
            }

            return userSession;
        }

        /// <summary>
        /// Sets the state's Sid before loading, so it keeps the new SID even when loading fails. A
        /// successful load clears the dirty flag.
        /// </summary>
        private ProfileHost CreateUserSessionAndLoadProfile(SecurityIdentifier sid)
        {
            var userSession = new ProfileHost(sid.Value);
            _currentLoginState.Sid = sid.Value;
            if (!_userProfileManager.LoadProfile(userSession))
            {
                return null;
            }

            _userProfileManager.IsProfileDirty = false;

            return userSession;
        }

        /// <summary>
        /// Process.GetProcessById throws ArgumentException when no such process is running. A null
        /// owner SID throws InvalidOperationException.
        /// </summary>
        private static SecurityIdentifier GetClientSid(int pid)
        {
            Process process = Process.GetProcessById(pid);
            SecurityIdentifier sid = process.OwnerSid();

            if (sid.IsNullSid())
                throw new InvalidOperationException($"Failed to determine SID for process {process.ProcessName} (pid:{pid})");

            return sid;
        }

        /// <summary>
        /// Public entry point that holds the lock around LogoutImpl.
        /// </summary>
        public async Task Logout(LogoutNotification logoutNotification)
        {
            try
            {
                await _authActionLock.WaitAsync(nameof(Logout));
                await LogoutImpl(logoutNotification);
            }
            finally
            {
                _authActionLock.Release(nameof(Logout));
            }
        }

        /// <summary>
        /// Signs out in a fixed order: idle monitoring, channel, VPN and location data, optional
        /// device logout, profile save, session-aware services, channel close, DPC reset, trusted
        /// networks, web API user, and finally the state and UI. Callers must hold _authActionLock.
        /// </summary>
        private async Task LogoutImpl(LogoutNotification logoutNotification, bool keepSession = false)
        {
            // A second logout while already LoggedOut returns without calling any UI or service.
            if (_currentLoginState.Status == LoginStatus.LoggedOut)
            {
                Logger.Trace(LogIdentity.Logout(1) + "LogoutImpl: _currentLoginState is Logged Out, bailing out");
                return;
            }

            // The UI is told first, and the status moves to LogginOut so listeners see progress
            // during the slower steps.
            SvcToUiCallbacks?.OnSignOutStart();
            SetLogoutProgressMessage(ProgressMessageKeys.LoggingOut);

            Logger.Info(LogIdentity.Logout(1) + "Logout (" + logoutNotification?.Message + ")");

            // Stop idle monitoring first
            try
            {
                await _autoLogoutService.StopAsync();
                Logger.Info("Idle monitoring service stopped successfully");
            }
            catch (Exception idleEx)
            {
                Logger.Error(idleEx, "Failed to stop idle monitoring service");
                // Continue with logout - this is best-effort
            }

            _sdpChannel.TriggerWaitClose();
            // The service is stopped only when IsReady was set to false.
            if (!IsReady)
            {
                await _fireflyService?.StopAsync();
            }

            // Clears the per-login session id created by Login.
            _userProfileManager.CurrentUserProfile.SessionId = null;

            SetLogoutProgressMessage(ProgressMessageKeys.LogoffSdp);

            await VpnClient.Terminate("Sign out");

            _geolocationService.ClearGeolocationData();
            _networkInfoService.ResetNetworkInfo();

            SetLogoutProgressMessage(ProgressMessageKeys.PostLogoutCleanup);

            // A full logout sets CancelAutoSignIn, which makes AutoLoginWithSid skip the
            // cached-session branch. The device logout also disables quick login and clears auth
            // data on the profile.
            if (!keepSession)
            {
                _deviceContext.CancelAutoSignIn = true;
                await LogoutDeviceAsync(_userProfileManager.CurrentUserProfile);
            }

            SetLogoutProgressMessage(ProgressMessageKeys.LoggedOut);
            _userProfileManager.SaveSettings2(true, false);

            // Location and network data are cleared a second time, after the device logout and the
            // profile save.
            _geolocationService.ClearGeolocationData();
            _networkInfoService.ResetNetworkInfo();

            // The session is captured before the field is cleared, so OnSessionEnded receives it.
            // These calls run synchronously, unlike the start notifications.
            ProfileHost userSession = _deviceContext.CurrentUserSession;
            ForEachUserSessionAware(userSessionAware => userSessionAware.OnSessionEnded(userSession));
            _deviceContext.CurrentUserSession = null;

            _sdpChannel.TriggerClose();

            DpcService.Reset();

            _trustedNetworkHandler.UpdateTrustedWiredNetworkEnabled(false);
            _trustedNetworkHandler.UpdateTrustedNetworks(Array.Empty<TrustedWiredNetworkSetting>());

            // The web API user goes back to unauthenticated before the state reports LoggedOut.
            WebApi.CurrentUser = new UnauthenticatedUser();
            // TenantId and UserName are refilled from the profile so the signed-out UI can still
            // show the last account; Sid and LoginType are cleared.
            SetIpcLoginState(LoginStatus.LoggedOut);
            _currentLoginState.TenantId = _userProfileManager.CurrentUserProfile.TenantId;
            _currentLoginState.UserName = _userProfileManager.CurrentUserProfile.UserName;
            _currentLoginState.ProgressMessage = string.Empty;
            _currentLoginState.Sid = string.Empty;
            _currentLoginState.LoginType = LoginType.NotDefined;
            NotifyLoginStatusChanged(_currentLoginState);

            SvcToUiCallbacks?.OnSignOut(logoutNotification);

            _connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);

            // Clear global diagnostics context for Firefly logging
            GlobalDiagnosticsContext.Remove("UserId");
            GlobalDiagnosticsContext.Remove("DeviceId");
            GlobalDiagnosticsContext.Remove("ServiceId");
            GlobalDiagnosticsContext.Remove("NetworkId");
            GlobalDiagnosticsContext.Remove("ServiceType");
            GlobalDiagnosticsContext.Remove("ClientAddress");
        }

        /// <summary>
        /// Runs on the thread pool, and both steps are guarded separately, so the returned task
        /// does not fault and a failed device logout still clears the profile's auth data.
        /// </summary>
        private Task LogoutDeviceAsync(UserProfile loginProfile)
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
        /// Each service is isolated: an exception is logged, and the remaining services still run.
        /// </summary>
        private void ForEachUserSessionAware(Action<IUserSessionAware> action)
        {
            foreach (IUserSessionAware userSessionAware in _userSessionAwareServices)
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
        /// Starts the action for every service and combines the tasks. Only exceptions thrown while
        /// starting an action are logged here; a faulted task faults the combined task. An empty
        /// list gives an already completed task.
        /// </summary>
        private Task ForEachUserSessionAwareAsync(Func<IUserSessionAware, Task> action)
        {
            List<Task> tasks = new List<Task>();
            foreach (IUserSessionAware userSessionAware in _userSessionAwareServices)
            {
                try
                {
                    tasks.Add(action(userSessionAware));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unexpected exception in one of userSessionAware actions");
                }
            }
            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Logs the exception and maps its type to a user-facing error. An SdpChannelEventException
        /// that matches a sign-out condition uses that condition's notification. Unknown exception
        /// types get the generic login-failed error.
        /// </summary>
        private LoginCallResult FailedLoginResult(Exception ex)
        {
            Logger.Error(ex, "Login failed.");
            ILoginError error;
            switch (ex)
            {
                case SdpChannelEventException eventException:
                    if (SdpSignoutConditions.CausesSignOut(eventException.EventMessage, out SdpSignoutConditionNotification signoutNotification))
                    {
                        error = signoutNotification;
                    }
                    else
                    {
                        error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginFailedTitle, NotificationMessageKeys.LoginFailedMessage);
                    }
                    break;
                case SdpChannelCertRegException:
                    error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginFailedTitle, NotificationMessageKeys.CertificateRegistrationFailedMessage);
                    break;
                case SdpChannelServerCertificateException:
                    error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.ServerCertificateTitle, NotificationMessageKeys.ServerCertificateInvalidMessage);
                    break;
                case HttpClientException:
                    error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginFailedTitle, NotificationMessageKeys.LoginFailedMessage);
                    break;
                case IntegrityCheckException:
                    error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.IntegrityCheckFailedTitle, NotificationMessageKeys.IntegrityCheckFailedMessage);
                    break;
                case DpcCheckFailedExceptionWeb dpcException:
                    error = NotificationResourceHelper.CreateDpcError(NotificationTitleKeys.DpcCheckFailedTitle, dpcException.GetDpcError());
                    break;
                default:
                    error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginFailedTitle, NotificationMessageKeys.LoginFailedMessage);
                    break;
            }

            return FailedLoginResult(error);
        }

        /// <summary>
        /// Moves a pre-login session into the signed-in Windows user's context. It restores the
        /// session, announces LoggingIn, initializes services and the profile, runs the DPC check,
        /// then sets LoggedIn and starts session services and idle monitoring. All failures are
        /// logged and rethrown, so AutoLoginWithSid picks the outcome.
        /// </summary>
        protected internal virtual async Task ApplyPreLoginSessionAsync(PreLoginState state, string windowsSid, CancellationToken cancellationToken)
        {
            try
            {
                Logger.Info("[PreLogin] Applying pre-login session state for Windows user " + windowsSid + ", backend UserId: " + state.UserId);
                var session = await RestorePreLoginSessionAsync(state);
                // Cancellation is checked once after the restore. After that it is honoured only
                // by the DPC wait.
                cancellationToken.ThrowIfCancellationRequested();

                // The UI sees LoggingIn with tenant and user name before the slower initialization
                // steps start.
                SetIpcLoginState(LoginStatus.LoggingIn);
                _currentLoginState.TenantId = state.UserProfile.TenantId;
                _currentLoginState.UserName = state.UserProfile.UserName;
                _currentLoginState.Sid = windowsSid;
                NotifyLoginStatusChanged(_currentLoginState);
                Logger.Trace("[PreLogin] UI notified of login progress - QAUI is now responsive");

                await InitializeServicesAsync(state.UserProfile, session, windowsSid);
                _preLoginSessionService.OnUserProfileApplied();
                await PreLoginDpcCheckAsync(cancellationToken);

                // A restored session is always reported as SAML.
                SetIpcLoginState(LoginStatus.LoggedIn);
                _currentLoginState.LoginType = LoginType.SAML;
                NotifyLoginStatusChanged(_currentLoginState);

                await NotifySessionAwareServicesAsync(state, windowsSid);
                await StartAutoLogoutAsync(session, windowsSid);

                // Summary: complete transition log
                Logger.Info($"[PreLogin] Transition Summary: " +
                             $"WindowsSid={windowsSid}, " +
                             $"BackendUserId={state.UserId}, " +
                             $"Network={state.NetworkId}, " +
                             $"SessionAge={DateTime.UtcNow - state.CreatedAt}, " +
                             $"AutoLocation={state.AutoLocation}, " +
                             $"Protocol={state.Protocol}");
                Logger.Info("[PreLogin] Session state applied successfully - user is now in normal post-login state");
                _connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
            }
            catch (OperationCanceledException)
            {
                Logger.Warn("[PreLogin] Session restoration cancelled (likely due to user switch)");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PreLogin] Failed to apply session state");
                throw;
            }
        }

        /// <summary>
        /// Runs synchronously despite the Task return. The session is parsed and its TCP token
        /// checked before the profile is checked. An expired token or a missing profile or tenant
        /// throws InvalidOperationException, which AutoLoginWithSid treats as "fall back to normal
        /// login".
        /// </summary>
        private async Task<Session> RestorePreLoginSessionAsync(PreLoginState state)
        {
            Session session = Session.Parse(state.SdpSession);
            if (session.HasTcpTokenExpired())
            {
                Logger.Error("[PreLogin] Session token expired");
                throw new InvalidOperationException("Pre-login session expired");
            }

            if (state.UserProfile == null || string.IsNullOrEmpty(state.UserProfile.TenantId))
            {
                Logger.Error("[PreLogin] Cannot restore session: UserProfile or TenantId is null");
                throw new InvalidOperationException("Pre-login session has invalid user profile or tenant ID");
            }

            _deviceContext.Configure(state.UserProfile.TenantId, session);
            _deviceContext.CheckAndLoadCertificates(state.UserProfile.TenantId);

            // A closed channel is only logged; the restore continues without reopening it.
            if (_sdpChannel.State != SdpChannelState.Opened)
            {
                Logger.Warn("[PreLogin] SDP channel not open, may need to reopen");
            }

            return await Task.FromResult(session);
        }

        /// <summary>
        /// Points both config managers and the device context at the Windows user's SID. It then
        /// re-announces the global config, sends the current SWG state to the UI, and applies the
        /// pre-login profile.
        /// </summary>
        private Task InitializeServicesAsync(UserProfile userProfile, Session sdpSession, string windowsSid)
        {
            _globalConfigManager.Sid = _userConfigManager.Sid = windowsSid;
            _deviceContext.UserSid = windowsSid;

            if (_globalConfigManager.GlobalConfig != null)
            {
                _globalConfigManager.OnGlobalConfigReceived(_globalConfigManager.GlobalConfig);
                Logger.Trace("[PreLogin] Notifying subscribers of GlobalConfig from session0");
            }
            SvcToUiCallbacks?.OnSwgEnabledChanged(new SwgStateAndError { Enabled = _deviceContext.IsSwgEnabled, IsError = false });
            ApplyUserProfile(userProfile, sdpSession, windowsSid);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forces a fresh DPC check instead of reusing an earlier result. A NonCompliant result
        /// terminates the VPN and rethrows; unlike EnableSdpEvents, it does not close the channel.
        /// </summary>
        private async Task PreLoginDpcCheckAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (await IsSecurityCheckNotNeededForSpecificSignIn())
                {
                    Logger.Info("[PreLogin] DPC check not required for Login With Implicit Token");
                    return;
                }

                Logger.Info("[PreLogin] Triggering DPC check (force=true)");
                DpcService.TriggerCheck(true);
                SetLoginProgressMessage(ProgressMessageKeys.CheckingDeviceSecurity);
                var dpcResult = await DpcService.WaitForResultAsync(cancellationToken);
                Logger.Info($"[PreLogin] DPC result: {dpcResult.ComplianceStatus}");
                switch (dpcResult.ComplianceStatus)
                {
                    case DPCComplianceStatus.Pending:
                    case DPCComplianceStatus.Compliant:
                    case DPCComplianceStatus.Disabled:
                        SetLoginProgressMessage(ProgressMessageKeys.DeviceSecurityVerified);
                        break;
                    case DPCComplianceStatus.NonCompliant:
                        throw new DpcCheckFailedExceptionWeb(dpcResult.Message);
                }
            }
            catch (DpcCheckFailedExceptionWeb dpcEx)
            {
                Logger.Error(dpcEx, "[PreLogin] DPC check failed during pre-login session restore");
                await VpnClient.Terminate("DPC Security check failed");
                throw;
            }
        }

        /// <summary>
        /// Replaces the current profile with the pre-login one, stores the session in protected
        /// form, enables quick login and saves. The user config is then saved under the Windows
        /// user's SID.
        /// </summary>
        private void ApplyUserProfile(UserProfile userProfile, Session sdpSession, string windowsSid)
        {
            _userProfileManager.CurrentUserProfile = userProfile;
            _userProfileManager.CurrentUserProfile.ProtectedSdpSession = StringProtection.Protect(sdpSession.ToString());
            _userProfileManager.CurrentUserProfile.QuickLoginEnabled = true;
            _userProfileManager.SaveSettings2(true, false);

            Logger.Info("User profile applied with session persistence enabled: " + userProfile.UserID);
            if (_userConfigManager.UserConfig != null)
            {
                _userConfigManager.SaveConfig(windowsSid, _userConfigManager.UserConfig);
                Logger.Trace("[PreLogin] UserConfig copied from Session0 to Windows user directory");
            }
        }

        /// <summary>
        /// Both notification rounds are started and not awaited, so this method completes without
        /// waiting for any service.
        /// </summary>
        private async Task NotifySessionAwareServicesAsync(PreLoginState state, string windowsSid)
        {
            var userSession = new ProfileHost(windowsSid);
            _deviceContext.CurrentUserSession = userSession;
            Logger.Trace($"[PreLogin] Notifying {_userSessionAwareServices.Count()} session-aware services");
            _ = ForEachUserSessionAwareAsync(userSessionAware => userSessionAware.OnSessionStarting(userSession));
            _ = ForEachUserSessionAwareAsync(userSessionAware => userSessionAware.OnSessionStarted(userSession));
            await Task.CompletedTask;
        }

        /// <summary>
        /// Gives the token-refresh service the restored session, then starts idle monitoring from
        /// the profile only. Troubleshooting overrides are not applied on this path.
        /// </summary>
        private async Task StartAutoLogoutAsync(Session sdpSession, string windowsSid)
        {
            _sdpTokensRefreshService.UpdateSession(sdpSession);
            Logger.Info("Auto-logout service started for user " + windowsSid);

            try
            {
                if (_userProfileManager.CurrentUserProfile?.SignOutOnIdle == null)
                {
                    Logger.Warn("Cannot start idle monitoring: CurrentUserProfile or SignOutOnIdle is null");
                    return;
                }

                _autoLogoutService.IsEnabled = _userProfileManager.CurrentUserProfile.SignOutOnIdle.SignOutOnIdleEnabled;
                _autoLogoutService.IdleTimeoutMinutes = _userProfileManager.CurrentUserProfile.SignOutOnIdle.IdleTimeoutMinutes;
                await _autoLogoutService.StartAsync();
                Logger.Info($"Idle monitoring started: IsEnabled={_autoLogoutService.IsEnabled}, IdleTimeoutMinutes={_autoLogoutService.IdleTimeoutMinutes}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to start idle monitoring");
            }
        }

        /// <summary>
        /// Removes the idle and settings-saved handlers, releases _authActionLock and disposes the
        /// current token source. Any error is logged rather than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_autoLogoutService != null)
                {
                    _autoLogoutService.IdleStateChanged -= AutoLogoutService_IdleStateChanged;
                }
                if (_userProfileManager != null)
                {
                    _userProfileManager.RemoveSettingsSaved(OnSettingsSaved);
                }
                _authActionLock?.Release(nameof(Dispose));
                _loginCancelationTokenSource?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during LoginSvc disposal");
            }
        }

        /// <summary>
        /// A null error produces a failed result with no notification attached.
        /// </summary>
        private LoginCallResult FailedLoginResult(ILoginError errorInfo = null)
        {
            return new LoginCallResult { LoginSucceeded = false, Error = errorInfo };
        }

        /// <summary>
        /// Used when a new channel was set up during this login; the pre-login restore and the
        /// already-signed-in path build their results with NewSdpChannelOpened false.
        /// </summary>
        private LoginCallResult SuccessfulLoginResult()
        {
            return new LoginCallResult { LoginSucceeded = true, NewSdpChannelOpened = true };
        }
    }
}
