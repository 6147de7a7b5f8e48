/*
 * Signs a Windows user in and out for the service. It covers interactive login from an ID token
 * and automatic login from a client process's SID. Automatic login can restore a pending pre-login
 * session, use quick login from a stored session, or reassign the device to another user. Login,
 * AutoLoginWithSid, CancelLogin and Logout all take the shared loginLock and use a per-attempt
 * CancellationTokenSource, and they share one currentLoginState instance whose changes are
 * announced through NotifyLoginStatusChanged. A completed login runs AfterLogin, which configures
 * the inherited members, registers certificates, waits for security checks and then starts session
 * listeners and idle monitoring, while LogoutInternal tears those down again. Switch-user
 * behaviour comes from a global-config policy and a feature flag, both kept current through
 * subscriptions made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConfigManagerApi.Constants;
using Newtonsoft.Json.Linq;
using NLog;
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

namespace LoginServices
{
	/// <summary>
	/// Implements ILoginSvc on top of the base class, whose members uxcBLAIs9m9, zSqBLkttX7f,
	/// Q0JBLt0DfDd and g7VBL9GGlML are inherited and used throughout; the constructor passes the
	/// channel, message bus, device state and profile manager to the base.
	/// </summary>
	public class LoginServiceImpl : ctVQIwBLyfab035bkuMV, ILoginSvc, BZfpehBLFOWgk0SfDAdb
	{
		public static readonly NLog.Logger Logger;

		private readonly ReportSink reportSink;

		/// <summary>
		/// The constructor copies the injected sequence into a list, so the set of listeners is
		/// fixed and enumerating it again does not re-run any lazy source.
		/// </summary>
		private readonly IEnumerable<ISessionListener> userSessionAwares;

		/// <summary>
		/// Held by Login, AutoLoginWithSid, Logout and CancelLogin for their whole run and released
		/// in their finally blocks; LogoutInternal is only called while it is already held and does
		/// not take it itself.
		/// </summary>
		private readonly LoggingSemaphoreLock loginLock;

		private readonly SwgStateUpdater swgStateUpdater;

		private readonly JePJoVsUYH2pHXItNtX tunnelManager;

		private readonly aU09tnL18ST1tbueGov networkMonitor;

		private readonly SwgConfigManager swgConfigManager;

		private readonly UserConfigManager userConfigManager;

		private readonly GlobalConfigManager globalConfigManager;

		private readonly k7WPW4BOADvHNsdN0Z78 switchUserPortalClient;

		private readonly ConfigStore configStore;

		private readonly TrustedServerManager trustedServerManager;

		private readonly ILoginSvcCallback loginSvcCallback;

		private readonly IEventReportingSvc eventReportingSvc;

		private readonly bwCvhv6nR43D5pcoQ0a wifiSecurityService;

		private readonly VpnConnectionHost vpnConnectionHost;

		private readonly CallbackHolder<ISvcToUiCallbacks> uiCallbacksHolder;

		/// <summary>
		/// The one LoginState object returned by GetLoginStatus and passed to every status
		/// notification; it is changed in place rather than replaced, so any receiver that keeps
		/// the reference sees later changes.
		/// </summary>
		private LoginState currentLoginState;

		private ISessionTracker sessionTracker;

		private readonly DDropnmWohLDPqHcxX9 sessionManager;

		/// <summary>
		/// Replaced with a fresh source at the start of Login and AutoLoginWithSid and set to null
		/// in their finally blocks, so CancelLogin only has something to cancel while an attempt is
		/// running; those swaps happen under cancellationLock.
		/// </summary>
		private CancellationTokenSource loginCancellation;

		private object cancellationLock;

		/// <summary>
		/// Starts true; when it is false, LogoutInternal awaits DE4fFdqRVG on swgStateUpdater
		/// before terminating the VPN connection.
		/// </summary>
		private bool canDisconnect;

		private readonly Q46mQiJsslLj29K5uoV securityCheckService;

		private readonly IWindowsServiceHost idleMonitor;

		private readonly IdleTimeProvider idleTimeProvider;

		private readonly InMemoryPreLoginStateStore preLoginSessionStore;

		private readonly f6HM6aXaw6LIt9h26Wt configWorkspace;

		private readonly RotationScheduler rotationScheduler;

		/// <summary>
		/// Set from outside through SetIdleTimeoutSettings and may stay null; RefreshSessionAsync
		/// calls Op6BDSyJUGC on it about once a minute while token refresh keeps failing with
		/// network errors.
		/// </summary>
		private sE74t8BmWJI36ogZ3u0d idleTimeoutSettings;

		private readonly CmWaUVB5qc95GTooAxHO settingsSyncService;

		/// <summary>
		/// Optional, because the constructor parameter defaults to null, so every use goes through
		/// ?.; the "login" provider is marked NotReady on a move into Logging_In or Logging_Out and
		/// Ready when a login finishes, fails or the state is reset.
		/// </summary>
		private readonly IConnectionDecisionEvaluator connectionDecisionEvaluator;

		private bool isSwitchUserEnabled;

		/// <summary>
		/// Null means the global config sets no policy, and RecomputeSwitchUserEnabled then falls
		/// back to switchUserFeatureFlag.
		/// </summary>
		private bool? switchUserPolicy;

		private bool switchUserFeatureFlag;

		/// <summary>
		/// Guards writes to switchUserPolicy, switchUserFeatureFlag and isSwitchUserEnabled when
		/// the two subscription callbacks run concurrently with each other or with the recompute.
		/// </summary>
		private readonly object switchUserLock;

		/// <summary>
		/// Raised by NotifyLoginStatusChanged before loginSvcCallback is told, always with the
		/// shared currentLoginState instance.
		/// </summary>
		public event Action<LoginState> LoginStatusChanged;

		static LoginServiceImpl()
		{
			LoginServiceImpl.Logger = LogManager.GetCurrentClassLogger();
		}

		/// <summary>
		/// Copies the dependencies and seeds the state as Logged_Out, taking the tenant and user
		/// name from the current profile (null when there is none). It then subscribes to
		/// idle-state, server-connected and profile-changed events and to the switch-user policy
		/// and flag. The bool returned by SubscribeToFeatureFlag becomes the starting flag, and
		/// RecomputeSwitchUserEnabled runs last so isSwitchUserEnabled combines both inputs before
		/// any login.
		/// </summary>
		public LoginServiceImpl(SdpChannel sdpChannel, SdpMessageBus sdpMessageBus, SwgDeviceState swgDeviceState, Q46mQiJsslLj29K5uoV dpcCheckSingleton, SwgStateUpdater swgStateUpdater, VpnConnectionHost vpnConnectionHost, JePJoVsUYH2pHXItNtX tunnelManager, aU09tnL18ST1tbueGov networkMonitor, CallbackHolder<ISvcToUiCallbacks> uiCallbacksProxy, ProfileManager profileManager, IEnumerable<ISessionListener> userSessionAwares, TrustedServerManager trustedServerManager, ILoginSvcCallback loginSvcCallback, SwgConfigManager swgConfigManager, UserConfigManager userConfigManager, GlobalConfigManager globalConfigManager, k7WPW4BOADvHNsdN0Z78 switchUserPortalV2Client, IEventReportingSvc eventReportingSvc, bwCvhv6nR43D5pcoQ0a wifiSecurityService, ISessionTracker sessionTracker, DDropnmWohLDPqHcxX9 sessionManager, IWindowsServiceHost idleMonitor, IdleTimeProvider idleTimeProvider, ReportSink reportSink, InMemoryPreLoginStateStore preLoginSessionStore, ConfigStore configStore, f6HM6aXaw6LIt9h26Wt configWorkspace, RotationScheduler rotationScheduler, CmWaUVB5qc95GTooAxHO settingsSyncService, IConnectionDecisionEvaluator connectionDecisionEvaluator = null) : base(sdpChannel, sdpMessageBus, swgDeviceState, profileManager)
		{
			this.loginLock = new LoggingSemaphoreLock
			{
				LogOnlyContention = false
			};
			this.loginCancellation = new CancellationTokenSource();
			this.cancellationLock = new object();
			this.canDisconnect = true;
			this.switchUserLock = new object();
			this.securityCheckService = dpcCheckSingleton;
			this.swgStateUpdater = swgStateUpdater;
			this.tunnelManager = tunnelManager;
			this.networkMonitor = networkMonitor;
			this.vpnConnectionHost = vpnConnectionHost;
			this.uiCallbacksHolder = uiCallbacksProxy;
			this.userSessionAwares = userSessionAwares.ToList<ISessionListener>();
			this.trustedServerManager = trustedServerManager;
			this.loginSvcCallback = loginSvcCallback;
			this.globalConfigManager = globalConfigManager;
			this.userConfigManager = userConfigManager;
			this.swgConfigManager = swgConfigManager;
			this.switchUserPortalClient = switchUserPortalV2Client;
			this.eventReportingSvc = eventReportingSvc;
			this.wifiSecurityService = wifiSecurityService;
			this.sessionManager = sessionManager;
			this.idleMonitor = idleMonitor;
			this.idleTimeProvider = idleTimeProvider;
			this.reportSink = reportSink;
			this.preLoginSessionStore = preLoginSessionStore;
			this.configStore = configStore;
			this.configWorkspace = configWorkspace;
			this.rotationScheduler = rotationScheduler;
			this.settingsSyncService = settingsSyncService;
			this.connectionDecisionEvaluator = connectionDecisionEvaluator;
			LoginState loginState = new LoginState();
			UserProfile userProfile = this.uxcBLAIs9m9.WAlBkp6nsAv();
			loginState.TenantId = ((userProfile != null) ? userProfile.TenantId : null);
			UserProfile userProfile2 = this.uxcBLAIs9m9.WAlBkp6nsAv();
			loginState.UserName = ((userProfile2 != null) ? userProfile2.UserName : null);
			loginState.Status = LoginStatus.Logged_Out;
			loginState.ProgressMessage = string.Empty;
			loginState.Sid = string.Empty;
			loginState.LoginType = LoginType.None;
			this.currentLoginState = loginState;
			this.sessionTracker = sessionTracker;
			this.idleMonitor.TY7BYonVxg9(new EventHandler<IdleStateChangedEventArgs>(this.OnIdleStateChanged));
			this.GetUiCallbacksHolder().Vy5BJ8yAeNO(new EventHandler(this.OnServerConnected));
			this.uxcBLAIs9m9.J5TidIZOK0(new EventHandler(this.OnProfileChanged));
			this.globalConfigManager.SubscribeToProperty<bool?>((GlobalConfig cfg) => cfg.SwitchUserDetectionEnabled, new Action<bool?>(this.OnSwitchUserPolicyChanged));
			this.switchUserFeatureFlag = this.globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.switch.users.enabled", new Action<bool>(this.OnSwitchUserFeatureFlagChanged));
			this.RecomputeSwitchUserEnabled();
		}

		private VpnConnectionHost GetVpnConnectionHost()
		{
			return this.vpnConnectionHost;
		}

		private CallbackHolder<ISvcToUiCallbacks> GetUiCallbacksHolder()
		{
			return this.uiCallbacksHolder;
		}

		private ISvcToUiCallbacks GetUiCallbacks()
		{
			// Null when the holder is null; callers also guard the returned callback with ?.
			// before using it.
			return this.GetUiCallbacksHolder()?.hIaB1NcCKDE();
		}

		public bool GetCanDisconnect()
		{
			return this.canDisconnect;
		}

		public void SetCanDisconnect(bool value)
		{
			this.canDisconnect = value;
		}

		public Q46mQiJsslLj29K5uoV GetSecurityCheckService()
		{
			return this.securityCheckService;
		}

		public LoginType GetLoginType()
		{
			return this.currentLoginState.LoginType;
		}

		public void SetLoginType(LoginType loginType)
		{
			this.currentLoginState.LoginType = loginType;
		}

		public bool GetIsSwitchUserEnabled()
		{
			return this.isSwitchUserEnabled;
		}

		private void SetIsSwitchUserEnabled(bool value)
		{
			this.isSwitchUserEnabled = value;
		}

		private LoginStatus GetCurrentStatus()
		{
			return this.currentLoginState.Status;
		}

		/// <summary>
		/// Does nothing when the status is unchanged, so repeated ReportLoginProgress calls mark
		/// the login provider NotReady only on the first move into Logging_In. It raises no
		/// notification itself; callers follow it with NotifyLoginStatusChanged when the change
		/// must be announced.
		/// </summary>
		private void SetCurrentStatus(LoginStatus status)
		{
			if (this.currentLoginState.Status == status)
			{
				return;
			}
			this.currentLoginState.Status = status;
			if (status == LoginStatus.Logging_In || status == LoginStatus.Logging_Out)
			{
				this.connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.NotReady);
			}
		}

		public void SetIdleTimeoutSettings(sE74t8BmWJI36ogZ3u0d settings)
		{
			this.idleTimeoutSettings = settings;
		}

		/// <summary>
		/// The flag is stored and the lock released before the recompute, which takes the same lock
		/// again.
		/// </summary>
		private void OnSwitchUserFeatureFlagChanged(bool enabled)
		{
			Logger.Info("Switch user feature flag changed. New value: {Enabled}", enabled);
			lock (this.switchUserLock)
			{
				this.switchUserFeatureFlag = enabled;
			}
			this.RecomputeSwitchUserEnabled();
		}

		private void OnSwitchUserPolicyChanged(bool? policy)
		{
			Logger.Info<bool?>("Switch user global-config policy changed. New value: {Policy}", policy);
			lock (this.switchUserLock)
			{
				this.switchUserPolicy = policy;
			}
			this.RecomputeSwitchUserEnabled();
		}

		/// <summary>
		/// The policy wins when it is set, and otherwise the feature flag decides. For example,
		/// policy null with flag true gives true, policy false with flag true gives false, and
		/// policy true with flag false gives true. The field is written and the change logged only
		/// when the result differs from the current value.
		/// </summary>
		private void RecomputeSwitchUserEnabled()
		{
			lock (this.switchUserLock)
			{
				bool? policy = this.switchUserPolicy;
				bool featureFlag = this.switchUserFeatureFlag;
				bool result = policy.GetValueOrDefault(featureFlag);
				if (this.GetIsSwitchUserEnabled() != result)
				{
					Logger.Info<bool?, bool, bool>("IsSwitchUserEnabled recomputed: policy={Policy}, featureFlag={FeatureFlag}, result={Result}", policy, featureFlag, result);
					this.SetIsSwitchUserEnabled(result);
				}
			}
		}

		/// <summary>
		/// When the UI reports a server connection while nobody is signed in, the UI receives
		/// OnSignOut with a null notification.
		/// </summary>
		private void OnServerConnected(object sender, EventArgs e)
		{
			if (this.currentLoginState.Status == LoginStatus.Logged_Out)
			{
				this.GetUiCallbacks()?.OnSignOut(null);
			}
		}

		/// <summary>
		/// Is the current login with impicit token which doesn't require security checks
		/// </summary>
		/// <returns></returns>
		public Task<bool> IsSecurityCheckNotNeededForSpecificSignIn()
		{
			// Login stores a requested WithImplicitToken type as None for the length of the call,
			// so this returns true only when the type was set to WithImplicitToken some other way,
			// such as through SetLoginType.
			if (this.currentLoginState.LoginType == LoginType.WithImplicitToken)
			{
				return Task.FromResult<bool>(true);
			}
			return Task.FromResult<bool>(false);
		}

		/// <summary>
		/// Used after a failed pre-login restore. Sid and ProgressMessage become null here, whereas
		/// LogoutInternal sets them to empty strings. The change is announced and the login
		/// provider is marked Ready again.
		/// </summary>
		private void ResetToLoggedOut()
		{
			this.SetCurrentStatus(LoginStatus.Logged_Out);
			this.currentLoginState.Sid = null;
			this.currentLoginState.ProgressMessage = null;
			this.NotifyLoginStatusChanged(this.currentLoginState);
			this.connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
		}

		/// <summary>
		/// Reads the iss claim without checking the signature. The token must have exactly three
		/// dot-separated parts, and the middle one is base64url-decoded and parsed as JSON; for
		/// "h.p.s" the payload "p" is decoded and its iss value returned as text. A missing iss
		/// gives null. Any exception, including one from a null token, bad base64 or invalid JSON,
		/// is logged and yields null instead of propagating.
		/// </summary>
		internal static string ExtractIssuerFromJwt(string token)
		{
			string result;
			try
			{
				string[] parts = token.Split('.', StringSplitOptions.None);
				// A two-part or four-part string gives null without any log entry.
				if (parts.Length != 3)
				{
					result = null;
				}
				else
				{
					byte[] bytes = P81JwtPayload.Base64UrlDecode(parts[1]);
					JObject jobject = JObject.Parse(Encoding.UTF8.GetString(bytes));
					JToken jtoken = jobject["iss"];
					result = ((jtoken != null) ? jtoken.ToString() : null);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to extract issuer from JWT token");
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Interactive login from an ID token. It checks the token issuer's domain, creates an SDP
		/// session through the web API, configures device state with it and runs AfterLogin with
		/// certificate cleaning on. Each catch resets LoginType to None and turns the exception
		/// into a LoginCallResult. SecurityCheckException yields a result with a null Error. The
		/// lock and the cancellation source are released in finally.
		/// </summary>
		public async Task<LoginCallResult> Login(LoginArgs args)
		{
			try
			{
				// A requested WithImplicitToken type is stored as None during the call, so
				// StartSdpChannel does not take its implicit-token shortcut here; every other type
				// is kept until success sets Implicit.
				this.currentLoginState.LoginType = (args.loginType == LoginType.WithImplicitToken) ? LoginType.None : args.loginType;
				lock (this.cancellationLock)
				{
					this.loginCancellation = new CancellationTokenSource();
				}
				await this.loginLock.WaitAsync("Login");
				TGNSm5XVvbdUNjBdUFR userSession = this.CreateUserSessionAndLoadProfile(args.clientPid);
				// Each attempt puts a new random session id on the current profile, before the
				// token's issuer is checked.
				this.uxcBLAIs9m9.WAlBkp6nsAv().SessionId = Guid.NewGuid().ToString();
				P81JwtPayload jwtPayload = P81JwtPayload.Parse(args.idToken);
				// A rejected issuer produces an UnauthorizedAccessException, which
				// CreateLoginFailure maps to the general sign-in error because it matches none of
				// the specific exception types.
				if (!ConfigurationManager.IsValidDomain(LoginServiceImpl.ExtractIssuerFromJwt(args.idToken), out string validationError))
				{
					Logger.Error("JWT issuer validation failed: " + validationError);
					return this.CreateLoginFailure(new UnauthorizedAccessException("Invalid authentication server: " + validationError));
				}
				SmbWebApiAuth webApiAuth = new SmbWebApiAuth(jwtPayload.RawJwt, jwtPayload.TenantId, null);
				SmbWebApiClient smbWebApiClient = WebApi.NewSmbWebApiClient(this.eventReportingSvc);
				this.ReportLoginProgress(ProgressMessageKeys.DpcSecurityCheckClearCertificate);
				Session session = null;
				// Token updates stay locked across both session creation and Configure, and the
				// unlock sits in finally, so a throwing web API call does not leave the tokens
				// locked.
				this.zSqBLkttX7f.LockTokensForUpdate();
				try
				{
					session = smbWebApiClient.CreateSdpSession(webApiAuth);
					this.zSqBLkttX7f.Configure(jwtPayload.TenantId, session);
				}
				finally
				{
					this.zSqBLkttX7f.UnlockTokensForUpdate();
				}
				// cleanCertificates is true here, so the tenant certificates are cleared before
				// CheckAndGenerateCertificates runs; AutoLoginWithSid's quick-login path passes
				// false.
				await this.AfterLogin(userSession, session, jwtPayload.TenantId, jwtPayload.Name, true);
				this.sessionTracker.vDRBvEKUhZC(this.zSqBLkttX7f.SdpSession);
				// Reached only when AfterLogin completed, by which point the status is Logged_In.
				this.currentLoginState.LoginType = LoginType.Implicit;
				return this.LoginSucceeded();
			}
			catch (DpcException ex)
			{
				this.currentLoginState.LoginType = LoginType.None;
				Logger.Error("DPC Check Failed, Login Cancelled Exception:" + ex.Message);
				return this.CreateLoginFailure(ex);
			}
			catch (SecurityCheckException ex2)
			{
				this.currentLoginState.LoginType = LoginType.None;
				Logger.Error("Login Failed. Security check not started. Exception:" + ex2.Message);
				return new LoginCallResult
				{
					LoginSucceeded = false
				};
			}
			catch (Exception ex3)
			{
				this.currentLoginState.LoginType = LoginType.None;
				return this.CreateLoginFailure(ex3);
			}
			finally
			{
				this.loginLock.Release("Login");
				lock (this.cancellationLock)
				{
					this.loginCancellation = null;
				}
			}
		}

		/// <summary>
		/// A failing provider yields TimeSpan.Zero, so callers get zero idle time instead of an
		/// exception.
		/// </summary>
		public async Task<TimeSpan> GetIdleTimeAsync()
		{
			try
			{
				return await this.idleTimeProvider.GetCurrentIdleTimeAsync();
			}
			catch (Exception exception)
			{
				Logger.Warn(exception, "Failed to get idle time from provider");
				return TimeSpan.Zero;
			}
		}

		/// <summary>
		/// Login via implicit token. Disabled for security reasons
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		/// <exception cref="T:System.UnauthorizedAccessException"></exception>
		public Task<LoginCallResult> ImplicitLogin(LoginArgs args)
		{
			// The method is not async, so the exception reaches the caller directly at the call
			// rather than inside a returned Task.
			throw new UnauthorizedAccessException("Implicit login disabled for security");
		}

		/// <summary>
		/// Login via implicit token. Disabled for security reasons
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		/// <exception cref="T:System.UnauthorizedAccessException"></exception>
		public Task<LoginCallResult> ImplicitLoginWithToken(LoginArgs args)
		{
			// Throws synchronously at the call, the same as ImplicitLogin.
			throw new UnauthorizedAccessException("Implicit login disabled for security");
		}

		/// <summary>
		/// Works in two phases. Under cancellationLock it cancels the current attempt's token, if
		/// there is one, and sets CancelAutoSignIn, which turns off quick login in
		/// AutoLoginWithSid. It then blocks on loginLock, the lock the login methods hold until
		/// their finally blocks, and acts on the status it finds. Logged_Out is only logged,
		/// Logged_In is signed out while keeping the stored session, and any other status produces
		/// a warning.
		/// </summary>
		public void CancelLogin()
		{
			lock (this.cancellationLock)
			{
				try
				{
					if (this.loginCancellation != null)
					{
						this.loginCancellation.Cancel();
						this.zSqBLkttX7f.CancelAutoSignIn = true;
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
				this.loginLock.Wait("CancelLogin");
				LoginStatus status = this.currentLoginState.Status;
				if (status != LoginStatus.Logged_Out)
				{
					if (status == LoginStatus.Logged_In)
					{
						Logger.Info("User " + this.zSqBLkttX7f.CurrentUserSession?.E0WX0pIP2B() + " already logged in, quitting...");
						// keepSession true skips the device logout and the clearing of the
						// profile's auth data. The async logout is waited on synchronously because
						// this method is not async, and loginLock is already held here.
						this.LogoutInternal(null, true).GetAwaiter().GetResult();
						return;
					}
				}
				else
				{
					Logger.Info("User " + this.zSqBLkttX7f.CurrentUserSession?.E0WX0pIP2B() + " logged out");
					return;
				}
				// Reached for Logging_In, Logging_Out or any other status besides the two handled
				// above.
				Logger.Warn("Incorrect login state after " + "CancelLogin" + ": " + this.currentLoginState.Status.ToString());
			}
			finally
			{
				this.loginLock.Release("CancelLogin");
			}
		}

		/// <summary>
		/// Automatically login the last user, if there is a last logged-in user.
		/// </summary>
		/// <returns></returns>
		public async Task<LoginCallResult> AutoLogin(AutoLoginArgs args)
		{
			// Sets LoginType and the device-state user name before any lock is taken, then
			// resolves the client process's SID and delegates. Exceptions from resolving the SID
			// are not caught here and reach the caller.
			this.currentLoginState.LoginType = LoginType.AutoLogin;
			this.zSqBLkttX7f.UserName = args.userName;
			SecurityIdentifier clientProcSid = LoginServiceImpl.GetProcessOwnerSid(args.clientPid);
			return await this.AutoLoginWithSid(clientProcSid, args.userPrincipalName);
		}

		/// <summary>
		/// Assigns the user to this installation and retries every 5 seconds only while the failure
		/// is an HttpClientException flagged as a network issue. Other HTTP errors and every other
		/// exception propagate. There is no retry limit: the loop ends on success, on a non-network
		/// error, or when loginCancellation is cancelled and the delay throws
		/// OperationCanceledException. The session user SID is updated only after a successful
		/// assignment.
		/// </summary>
		private async Task AssignUserToDeviceWithRetryAsync(SmbWebApiClient smbApiClient, string userSid, string userEmail, string tenantId)
		{
			Logger.Trace($"AssignUserToDeviceWithRetryAsync called with userSid: {userSid}, userEmail: {userEmail}, tenantid: {tenantId}");
			// An empty or whitespace principal name is replaced by a local address built from the
			// tenant id.
			if (string.IsNullOrWhiteSpace(userEmail))
			{
				userEmail = this.zSqBLkttX7f.BuildLocalUserEmail(tenantId);
				Logger.Warn("User principal name is empty, using local email " + userEmail + " instead.");
			}
			while (true)
			{
				try
				{
					string installationId = this.zSqBLkttX7f.InstallationId;
					Logger.Trace("CurrentUserProfile.TenantId: " + tenantId + " deviceId: " + installationId);
					ActivationData activationData = new ActivationData
					{
						Email = userEmail
					};
					UserIdInfo userIdInfo = await smbApiClient.AssignUserToDeviceAsync(tenantId, installationId, activationData, this.loginCancellation.Token);
					Logger.Info("AssignUserToDeviceAsync completed successfully with userId: " + userIdInfo.UserId);
					this.zSqBLkttX7f.SetSessionUserSid(userSid);
					return;
				}
				catch (HttpClientException ex)
				{
					if (!ex.NetworkIssue)
					{
						throw;
					}
					Logger.Warn("AssignUserToDevice failed due to network problems, retrying...");
				}
				await Task.Delay(5000, this.loginCancellation.Token);
			}
		}

		/// <summary>
		/// Only traces the change; any exception while reading the event arguments is logged
		/// instead of reaching whoever raised the event.
		/// </summary>
		private void OnIdleStateChanged(object sender, IdleStateChangedEventArgs e)
		{
			try
			{
				Logger.Trace($"Idle state changed: IsIdle={e.yJKcd6ng4s()}, Duration={e.FiocUyMyGN().TotalMinutes:F1} minutes");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error handling idle state change");
			}
		}

		/// <summary>
		/// A profile change while signed in can alter the sign-out-on-idle settings; errors are
		/// logged so they do not reach the raiser of the profile event.
		/// </summary>
		private void OnProfileChanged(object sender, EventArgs e)
		{
			try
			{
				this.UpdateIdleMonitoringSettings();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error updating idle monitoring settings after profile change");
			}
		}

		/// <summary>
		/// Runs only while signed in and only when the profile has SignOutOnIdle settings, and
		/// troubleshooting values override the profile when troubleshooting is enabled. The monitor
		/// is updated only if the enabled flag or the timeout differs from what it reports now. For
		/// example, a monitor that is enabled at 15 minutes, with a profile set to enabled at 30
		/// minutes, gets the new timeout and a restart, while equal values leave it untouched.
		/// </summary>
		private void UpdateIdleMonitoringSettings()
		{
			if (this.currentLoginState.Status != LoginStatus.Logged_In || this.uxcBLAIs9m9.WAlBkp6nsAv()?.SignOutOnIdle == null)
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
					isEnabled = this.uxcBLAIs9m9.WAlBkp6nsAv().SignOutOnIdle.SignOutOnIdleEnabled;
					idleTimeoutMinutes = this.uxcBLAIs9m9.WAlBkp6nsAv().SignOutOnIdle.IdleTimeoutMinutes;
				}
				if (this.idleMonitor.VY8BYD79HOA() != isEnabled || this.idleMonitor.DJKBYFF2LkQ() != idleTimeoutMinutes)
				{
					Logger.Info($"Updating idle monitoring settings: IsEnabled={isEnabled}, IdleTimeoutMinutes={idleTimeoutMinutes}");
					this.idleMonitor.HpnBYig0tJT(isEnabled);
					this.idleMonitor.srLBY2Zb2ZK(idleTimeoutMinutes);
					// The restart is fire-and-forget on the thread pool, so this method returns
					// without waiting for stop and start; RestartIdleMonitoringAsync logs its own
					// failures.
					Task.Run(() => this.RestartIdleMonitoringAsync());
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error in UpdateIdleMonitoringSettings");
			}
		}

		/// <summary>
		/// Returns a task that completes when Q0JBLt0DfDd reports SDPV2Disconnected, or a completed
		/// task when it is already in that state. The handler is subscribed before RWvBvDRkpO7 is
		/// called, so a state change raised during or right after that call is not missed, and the
		/// handler removes itself once the disconnected state arrives. There is no timeout, so the
		/// task stays pending until that state is reported.
		/// </summary>
		private Task DisconnectSdpV2Async()
		{
			if (this.Q0JBLt0DfDd.NYlBkIEowi5() == ChannelState.SDPV2Disconnected)
			{
				Logger.Trace("Already disconnected from sdpv2, exiting");
				return Task.CompletedTask;
			}
			TaskCompletionSource completionSource = new TaskCompletionSource();
			Logger.Trace("Subscribing to SDPV2Manager.OnStateChange to wait for Disconnected state.");
			// Declared before it is assigned so the lambda can refer to itself when unsubscribing.
			EventHandler<ChannelState> onChannelStateChanged = null;
			onChannelStateChanged = (object sender, ChannelState state) =>
			{
				Logger.Trace($"OnStateChange event received: {state}");
				if (state == ChannelState.SDPV2Disconnected)
				{
					Logger.Trace("SDPV2Manager reached Disconnected state. Unsubscribing event handler and completing task.");
					this.Q0JBLt0DfDd.EOgBkknne84(onChannelStateChanged);
					// TrySetResult tolerates a second disconnected event that arrives before the
					// unsubscribe takes effect.
					completionSource.TrySetResult();
				}
			};
			this.Q0JBLt0DfDd.DWhBktNCn10(onChannelStateChanged);
			this.Q0JBLt0DfDd.RWvBvDRkpO7();
			return completionSource.Task;
		}

		/// <summary>
		/// Returns a login error for a detected user switch while switch-user reassignment is disabled.
		/// </summary>
		/// <param name="oldSessionUserSid"></param>
		/// <param name="newClientProcSid"></param>
		/// <returns></returns>
		private LoginCallResult HandleUserSwitch(string oldSessionUserSid, string newClientProcSid)
		{
			Logger.Info("Switch user reassignment is disabled by feature flag. User switch detected from " + oldSessionUserSid + " to " + newClientProcSid);
			return this.LoginFailed(NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.ForbiddenUserSwitched, NotificationMessageKeys.ForbiddenUserSwitchedMessage));
		}

		/// <summary>
		/// Signs in the Windows user identified by clientProcSid without credentials. It tries
		/// these in order: restore a pending pre-login session; relaunch if the same user is
		/// already signed in, after signing out a different one; quick login by refreshing the
		/// profile's stored SDP session; and finally pass the SID to ByYmPcsZRP on the session
		/// manager or reassign the device. Only the pre-login, same-user and quick-login paths
		/// report success. Exceptions are mapped as in Login.
		/// </summary>
		public async Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier clientProcSid, string userPrincipalName)
		{
			try
			{
				lock (this.cancellationLock)
				{
					this.loginCancellation = new CancellationTokenSource();
				}
				await this.loginLock.WaitAsync("AutoLoginWithSid");
				// Checked after the lock is taken, so the finally still releases it on this early
				// return.
				if (clientProcSid == null)
				{
					Logger.Error("AutoLoginWithSid called with null clientProcSid");
					return this.LoginFailed(null);
				}
				// A pending pre-login session comes before every other path. If restoring it fails
				// with anything other than cancellation or a DPC failure, the state is reset and
				// the normal path below runs.
				if (this.preLoginSessionStore.AoGBAHMupFZ())
				{
					SessionInfo preLoginState = this.preLoginSessionStore.xX6BABtrURm();
					Logger.Info("[PreLogin] Detected active pre-login session, restoring for user " + clientProcSid.Value);
					Logger.Trace("[PreLogin] Pre-login backend UserId: " + preLoginState.UserId + ", TenantId: " + preLoginState.UC3h7LWIOg()?.TenantId);
					try
					{
						await this.ApplyPreLoginSessionAsync(preLoginState, clientProcSid.Value, this.loginCancellation.Token);
						Logger.Trace("[PreLogin] Getting all configuration manager data before reinitialization");
						// The configuration data is read before I9NBM2gk65b reinitialises the
						// store for the user SID and is written back afterwards through
						// lGGBDI307EC, so the values read beforehand go into the reinitialised
						// store.
						Dictionary<CMConfigurationSource, string> configurationData = this.configStore.sW3BD1Xu7fe();
						this.configStore.I9NBM2gk65b(this.zSqBLkttX7f?.TenantId, this.zSqBLkttX7f?.InstallationId, "00000000", clientProcSid.Value);
						Logger.Trace("[PreLogin] Updating all configuration manager data after reinitialization");
						this.configStore.lGGBDI307EC(configurationData);
						try
						{
							// The old directory is named after the SID of the account this service
							// process runs under, inside the service app-data directory; a failure
							// here is only logged as a warning.
							string currentUserSid = WindowsIdentity.GetCurrent()?.User?.Value;
							string oldWorkingDirectory = Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), currentUserSid);
							this.configWorkspace.RJjBvVh5BpD(oldWorkingDirectory);
						}
						catch (Exception ex)
						{
							Logger.Warn("[PreLogin] Failed to delete old config manager working directory: " + ex.Message);
						}
						Logger.Info("[PreLogin] Session restoration completed successfully");
						Logger.Trace("[PreLogin] Clearing PreLogin mode");
						// PreLogin mode is cleared here and again in the finally block, which runs
						// on every outcome, including this return.
						await this.GetVpnConnectionHost().SetPreLoginMode(false);
						return new LoginCallResult
						{
							LoginSucceeded = true,
							NewSdpChannelOpened = false,
							IsPreLoginRestore = true
						};
					}
					catch (OperationCanceledException)
					{
						Logger.Warn("[PreLogin] Session restoration cancelled by user (during user switch)");
						this.ResetToLoggedOut();
						return this.LoginFailed(null);
					}
					catch (DpcException ex2)
					{
						Logger.Error(ex2, "[PreLogin] DPC check failed during PLAP restore");
						this.ResetToLoggedOut();
						return this.CreateLoginFailure(ex2);
					}
					catch (Exception ex3)
					{
						// There is no return here: after the reset, control leaves the try, runs
						// the finally and continues into the normal login path below.
						Logger.Error(ex3, "[PreLogin] Failed to restore pre-login session, falling back to normal login");
						this.ResetToLoggedOut();
					}
					finally
					{
						try
						{
							Logger.Trace("[PreLogin] Clearing PreLogin mode in finally block");
							await this.GetVpnConnectionHost().SetPreLoginMode(false);
						}
						catch (Exception ex4)
						{
							Logger.Error(ex4, "[PreLogin] Failed to clear PreLogin mode");
						}
						// a9kBAcKPceG is called on the store after every restore attempt, whether
						// it succeeded or not.
						this.preLoginSessionStore.a9kBAcKPceG();
					}
				}
				// The same user SID goes to all three config managers before the store is
				// initialised with the user config's tenant.
				this.swgConfigManager.Sid = (this.userConfigManager.Sid = (this.globalConfigManager.Sid = clientProcSid.Value));
				this.configStore.I9NBM2gk65b(this.userConfigManager?.UserConfig?.TenantId, this.zSqBLkttX7f?.InstallationId, "00000000", clientProcSid.Value);
				GlobalConfig globalConfig = this.globalConfigManager.GlobalConfig;
				if (globalConfig != null)
				{
					// When global config is present, it sets the web API's agent-config endpoint
					// and check interval and the rotation schedule's interval.
					WebApi.AgentConfigEndpointUrl = globalConfig.AgentConfigEndpointUrl;
					WebApi.AgentConfigCheckInterval = globalConfig.AgentConfigCheckInterval;
					this.rotationScheduler.dcIBtjlme1m(globalConfig.AgentConfigCheckInterval);
				}
				if (globalConfig != null)
				{
					SdpAppConfig appConfig = WebApi.AppConfig;
					// Support links from global config go to the UI only when no app config with a
					// live-chat URL is present yet.
					if (((appConfig != null) ? appConfig.LiveChatUrl : null) == null)
					{
						this.GetUiCallbacks()?.OnAppConfigReceived(new SdpAppConfig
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
				if (this.currentLoginState.Status == LoginStatus.Logged_In)
				{
					// SIDs are compared case-insensitively. A matching user is not logged in
					// again: the VPN host is launched with the profile's ConnectOnLaunch value
					// (false when unset), and the result reports that no new SDP channel was
					// opened.
					if (string.Equals(this.currentLoginState.Sid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
					{
						Logger.Info("Launch from AutoLoginWithSid");
						await this.GetVpnConnectionHost().Launch(this.uxcBLAIs9m9.WAlBkp6nsAv()?.ConnectOnLaunch?.Value ?? false);
						this.currentLoginState.LoginType = LoginType.AutoLogin;
						return new LoginCallResult
						{
							LoginSucceeded = true,
							NewSdpChannelOpened = false
						};
					}
					Logger.Error("Login called with other user still logged in. Forcing complete sign out...");
					// A different user is signed out completely, with keepSession false, while the
					// lock is still held, and login then continues for the new SID.
					await this.LogoutInternal(NotificationResourceHelper.CreateLogoutNotification(NotificationTitleKeys.SignoutNotificationTitle, NotificationMessageKeys.SignoutNotificationMessage), false);
				}
				// CreateUserSession has already written the new SID into currentLoginState.Sid,
				// even when it returns null.
				TGNSm5XVvbdUNjBdUFR userSession = this.CreateUserSession(clientProcSid);
				if (userSession == null)
				{
					return this.LoginFailed(null);
				}
				await this.switchUserPortalClient.iBLBODWgatp();
				this.wifiSecurityService.Osr6NiOVW7(this.userConfigManager.UserConfig.IsWifiSecurityEnabled);
				Session session = null;
				// Quick login requires that auto sign-in is not cancelled and that the profile has
				// a stored SDP session, a tenant and QuickLoginEnabled. CancelLogin and
				// LogoutInternal both set CancelAutoSignIn, which turns this path off.
				if (!this.zSqBLkttX7f.CancelAutoSignIn && this.uxcBLAIs9m9.WAlBkp6nsAv().SdpSession != null && this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId != null && this.uxcBLAIs9m9.WAlBkp6nsAv().QuickLoginEnabled)
				{
					SmbWebApiClient smbWebApiClient = WebApi.NewSmbWebApiClient(this.eventReportingSvc);
					this.zSqBLkttX7f.LockTokensForUpdate();
					try
					{
						// RefreshSessionAsync returns null on any failure. Configure and
						// ArgBvg0y4m2 are still called with that null, and a null session then
						// skips the AfterLogin branch below.
						session = await this.RefreshSessionAsync(smbWebApiClient, this.uxcBLAIs9m9.WAlBkp6nsAv().SdpSession, clientProcSid, this.loginCancellation.Token);
						this.zSqBLkttX7f.Configure(this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId, session);
						this.sessionTracker.ArgBvg0y4m2(session);
					}
					finally
					{
						this.zSqBLkttX7f.UnlockTokensForUpdate();
					}
					string tenantId = this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId;
					string sessionTenantId = this.sessionManager.Hqump1Yp8H();
					// Example: a profile tenant "A" with a session-manager tenant "B" calls
					// ENnBki15aKU(true) on Q0JBLt0DfDd; an empty session-manager tenant is
					// ignored.
					if (!string.IsNullOrEmpty(sessionTenantId) && sessionTenantId != tenantId)
					{
						Logger.Warn("Tenant switch detected: " + tenantId + " -> " + sessionTenantId);
						this.Q0JBLt0DfDd.ENnBki15aKU(true);
						Logger.Info("SDPV2EventsProcessing enabled due to tenant switch.");
					}
				}
				if (session != null && this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId != null)
				{
					// cleanCertificates is false, so the existing tenant certificates are not
					// cleared before they are checked.
					await this.AfterLogin(userSession, session, this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId, this.uxcBLAIs9m9.WAlBkp6nsAv().UserName, false);
					this.currentLoginState.LoginType = LoginType.AutoLogin;
					this.zSqBLkttX7f.SetSessionUserSid(clientProcSid.Value);
					return this.LoginSucceeded();
				}
				// No branch from here reports success: whatever ByYmPcsZRP returns, the method
				// ends with a failure result that carries no error.
				bool processed = await this.sessionManager.ByYmPcsZRP(clientProcSid.Value, this.loginCancellation.Token, userPrincipalName);
				Logger.Trace($"processed result: {processed}");
				if (processed)
				{
					this.configStore.I9NBM2gk65b(this.zSqBLkttX7f?.TenantId, this.zSqBLkttX7f?.InstallationId, "00000000", clientProcSid.Value);
					await this.Q0JBLt0DfDd.Configure(this.zSqBLkttX7f.TenantId);
					_ = this.Q0JBLt0DfDd.KSoBvJvbArO();
				}
				else if (this.zSqBLkttX7f.SessionUserSid == clientProcSid.Value)
				{
					Logger.Trace("User is the same (" + clientProcSid.Value + "), skipping reassign api call.");
				}
				else
				{
					// Clears the device state's tenant and session; OriginalTenantId must still
					// hold a tenant, or the attempt fails here.
					this.zSqBLkttX7f.Configure(null, null);
					string originalTenantId = this.zSqBLkttX7f.OriginalTenantId;
					if (string.IsNullOrEmpty(originalTenantId))
					{
						Logger.Warn("No tenant available for certificates check");
						return this.LoginFailed(null);
					}
					CertificateUpdateResult certificateUpdateResult = this.zSqBLkttX7f.CheckAndLoadCertificates(originalTenantId);
					Logger.Trace($"CheckAndLoadCertificates result: {certificateUpdateResult} for tenantId: {originalTenantId}");
					// Only OkAndUpdated continues; any other result falls through to the failure
					// result at the end.
					if (certificateUpdateResult == CertificateUpdateResult.OkAndUpdated)
					{
						if (this.zSqBLkttX7f.SessionUserSid == clientProcSid.Value)
						{
							Logger.Trace("User is the same ({ClientProcSid}) after refresh, skipping switch-user.", clientProcSid.Value);
						}
						else
						{
							Logger.Trace($"IsSwitchUserEnabled value: {this.GetIsSwitchUserEnabled()}");
							// With reassignment disabled, the caller gets the
							// forbidden-user-switch error instead of a reassignment.
							if (!this.GetIsSwitchUserEnabled())
							{
								return this.HandleUserSwitch(this.zSqBLkttX7f.SessionUserSid, clientProcSid.Value);
							}
							Logger.Info($"Switch user reassignment is enabled. Proceeding with automatic user reassignment from {this.zSqBLkttX7f.SessionUserSid} to {clientProcSid.Value}.");
							// The SDP channel is closed first when it is open or established, and
							// the wait for close uses a default token that is not tied to
							// loginCancellation.
							if (this.g7VBL9GGlML.State == SdpChannelState.Open || this.g7VBL9GGlML.State == SdpChannelState.Established)
							{
								this.g7VBL9GGlML.TriggerClose();
							}
							this.g7VBL9GGlML.WaitForCloseIndefinitely(default(CancellationToken));
							try
							{
								Logger.Trace("Disconnecting from SDP V2 during auto login");
								// Disconnect errors are logged, and reassignment continues anyway.
								await this.DisconnectSdpV2Async();
								Logger.Trace("Disconnect call to SDP V2 manager completed, waiting for Disconnected event...");
							}
							catch (Exception ex5)
							{
								Logger.Error(ex5, "Error while disconnecting from SDP V2 during auto login");
							}
							SmbWebApiClient reassignClient = WebApi.NewSmbWebApiClient(this.eventReportingSvc);
							// Retries without limit on network errors until loginCancellation is
							// cancelled.
							await this.AssignUserToDeviceWithRetryAsync(reassignClient, clientProcSid.Value, userPrincipalName, originalTenantId);
							this.configStore.I9NBM2gk65b(originalTenantId, this.zSqBLkttX7f?.InstallationId, "00000000", clientProcSid.Value);
							await this.Q0JBLt0DfDd.Configure(originalTenantId);
							_ = this.Q0JBLt0DfDd.KSoBvJvbArO();
						}
					}
				}
				return this.LoginFailed(null);
			}
			catch (DpcException ex6)
			{
				this.currentLoginState.LoginType = LoginType.None;
				Logger.Error("DPC Check Failed, Login Cancelled Exception:" + ex6.Message);
				return this.CreateLoginFailure(ex6);
			}
			catch (SecurityCheckException ex7)
			{
				this.currentLoginState.LoginType = LoginType.None;
				Logger.Error("Login Failed. Security check not started. Exception:" + ex7.Message);
				return new LoginCallResult
				{
					LoginSucceeded = false
				};
			}
			catch (Exception ex8)
			{
				this.currentLoginState.LoginType = LoginType.None;
				return this.CreateLoginFailure(ex8);
			}
			finally
			{
				this.loginLock.Release("AutoLoginWithSid");
				lock (this.cancellationLock)
				{
					this.loginCancellation = null;
				}
			}
		}

		/// <summary>
		/// Refreshes SwgEnabled on every call but DpcCheckSucceeded only while not logged out, so
		/// after sign-out that field keeps the last value seen. The shared instance itself is
		/// returned, not a copy.
		/// </summary>
		public Task<LoginState> GetLoginStatus()
		{
			this.currentLoginState.SwgEnabled = (this.zSqBLkttX7f?.IsSwgEnabled ?? false);
			if (this.currentLoginState.Status != LoginStatus.Logged_Out)
			{
				this.currentLoginState.DpcCheckSucceeded = this.zSqBLkttX7f?.DpcCheckSucceeded;
			}
			return Task.FromResult<LoginState>(this.currentLoginState);
		}

		/// <summary>
		/// Pushes an idle time reported by a caller into the provider; failures are logged, and the
		/// returned task still completes successfully.
		/// </summary>
		public Task UpdateIdleTimeAsync(TimeSpan idleTime)
		{
			try
			{
				this.idleTimeProvider.ydgBLf1POLb(idleTime);
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Failed to update idle time in provider");
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Announces on every call, even when the status was already Logging_In, because the
		/// progress message changes each time.
		/// </summary>
		private void ReportLoginProgress(ProgressMessageKeys key)
		{
			this.SetCurrentStatus(LoginStatus.Logging_In);
			this.currentLoginState.ProgressMessage = NotificationResourceHelper.ToResourceKey<ProgressMessageKeys>(key);
			this.NotifyLoginStatusChanged(this.currentLoginState);
		}

		private void ReportLogoutProgress(ProgressMessageKeys key)
		{
			this.SetCurrentStatus(LoginStatus.Logging_Out);
			this.currentLoginState.ProgressMessage = NotificationResourceHelper.ToResourceKey<ProgressMessageKeys>(key);
			this.NotifyLoginStatusChanged(this.currentLoginState);
		}

		/// <summary>
		/// Reports a start event, then calls CheckAndGenerateCertificates on device state until it
		/// succeeds, waiting 5 seconds between attempts and checking cancellation before each one.
		/// Failures with no HTTP status count as network problems and retry without limit. For
		/// failures with a status, retryCount is 0, 1 and 2 at the first three and is incremented
		/// each time; at the fourth it is 3, so a failure event is reported and the wrapped
		/// exception is thrown. A cancelled delay throws OperationCanceledException.
		/// </summary>
		private async Task<CertificateUpdateResult> CheckAndGenerateCertificates(string tenantId, CancellationToken cancellationToken)
		{
			this.reportSink.yImBD4DJOgo(ReportingEventV2.BuildLoginDeviceRegisterStartEvent(DateTime.UtcNow));
			int retryCount = 0;
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				try
				{
					CertificateUpdateResult certificateUpdateResult = this.zSqBLkttX7f.CheckAndGenerateCertificates(tenantId);
					this.reportSink.yImBD4DJOgo(ReportingEventV2.BuildLoginDeviceRegisterEndEvent(DateTime.UtcNow));
					return certificateUpdateResult;
				}
				catch (Exception ex)
				{
					// Every exception is wrapped so that HttpStatus can separate network failures
					// (no status) from server responses.
					SdpChannelCertRegException certRegException = new SdpChannelCertRegException(ex);
					if (!certRegException.HttpStatus.HasValue)
					{
						Logger.Warn("Register device certificate failed due to network problems, retrying");
					}
					else
					{
						if (retryCount >= 3)
						{
							Logger.Warn("Failed to register device certificate after maximum retries. Signing out...");
							this.reportSink.yImBD4DJOgo(ReportingEventV2.BuildLoginDeviceRegisterFailedEvent(DateTime.UtcNow, new ValueTuple<string, string>?(ErrorExtractor.Get(LoginReportError.NetworkError))));
							throw certRegException;
						}
						Logger.Warn("Failed to register device certificate, retrying.");
						retryCount++;
					}
				}
				await Task.Delay(5000, cancellationToken);
			}
		}

		/// <summary>
		/// Awaits the connection and logs any failure instead of throwing.
		/// </summary>
		private async Task ConnectToSdpV2Async()
		{
			Logger.Trace("LoginHub::ConnectToSdpV2");
			try
			{
				await this.Q0JBLt0DfDd.KSoBvJvbArO();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "LoginHub: ConnectToSdpV2 failed");
			}
		}

		/// <summary>
		/// Finishes a login once a session exists. It stores the tenant and user on the profile,
		/// configures g7VBL9GGlML and Q0JBLt0DfDd for the tenant, optionally clears the
		/// certificates, and then checks or generates them. It initialises the config store, runs
		/// RAYBLaSUdfW and c6nmsgCiT8, and waits for security checks in StartSdpChannel. Only after
		/// all of these does it persist the session, mark Logged_In and announce it. If anything
		/// throws before Logged_In, the finally resets status, LoginType and the login provider,
		/// and the exception propagates.
		/// </summary>
		internal virtual async Task AfterLogin(TGNSm5XVvbdUNjBdUFR userSession, Session sdpSession, string tenantId, string userName, bool cleanCertificates = false)
		{
			try
			{
				this.uxcBLAIs9m9.xjFDfocwPE(tenantId);
				this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId = tenantId;
				this.uxcBLAIs9m9.WAlBkp6nsAv().UserName = userName;
				this.ReportLoginProgress(ProgressMessageKeys.ConfigureAgent);
				// An integrity mismatch is only logged, and login continues.
				if (!FileIntegrityValidation.ValidateFiles(out string inconsistencies))
				{
					Logger.Warn("File integrity check failed, inconsistencies found:");
					Logger.Warn(inconsistencies);
				}
				this.ReportLoginProgress(ProgressMessageKeys.DpcSecurityCheckInit);
				this.zSqBLkttX7f.FireflyVersion = this.swgStateUpdater?.dsEfG9lfxE();
				Logger.Trace("Firefly version: " + (this.zSqBLkttX7f.FireflyVersion ?? "null"));
				this.g7VBL9GGlML.Configure(this.zSqBLkttX7f, tenantId);
				await this.Q0JBLt0DfDd.Configure(tenantId);
				if (cleanCertificates)
				{
					Logger.Trace("Clean certificates");
					this.zSqBLkttX7f.ClearTenantCerts();
				}
				await this.CheckAndGenerateCertificates(tenantId, this.loginCancellation.Token);
				this.configStore.I9NBM2gk65b(this.zSqBLkttX7f?.TenantId, this.zSqBLkttX7f?.InstallationId, "00000000", userSession?.E0WX0pIP2B());
				this.ReportLoginProgress(ProgressMessageKeys.ConnectingToServer);
				await this.RAYBLaSUdfW(default(CancellationToken));
				await u69gkkmHy77trwmG1is.c6nmsgCiT8(this.g7VBL9GGlML);
				await this.StartSdpChannel(default(CancellationToken));
				// Stores the protected session and enables QuickLoginEnabled, which the
				// quick-login path in AutoLoginWithSid checks for.
				this.uxcBLAIs9m9.WAlBkp6nsAv().ProtectedSdpSession = StringProtection.Protect(this.zSqBLkttX7f.SdpSession.ToString());
				this.uxcBLAIs9m9.WAlBkp6nsAv().QuickLoginEnabled = true;
				this.uxcBLAIs9m9.pLPBkaENuiB(false, false);
				if (!this.uxcBLAIs9m9.WAlBkp6nsAv().SignedInAtLeastOnce)
				{
					this.uxcBLAIs9m9.WAlBkp6nsAv().SignedInAtLeastOnce = true;
				}
				this.uxcBLAIs9m9.pLPBkaENuiB(true, false);
				this.settingsSyncService?.kZNB5LH278q();
				this.zSqBLkttX7f.CurrentUserSession = userSession;
				try
				{
					// A static workspace belonging to a different tenant is deleted; a failure is
					// logged and does not stop the login.
					if (DorlaTorProcess.GetStaticWorkspace() != this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId)
					{
						DorlaTorProcess.DeleteStaticWorkspace();
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Delete static workspace failed. Exception:" + ex.Message);
				}
				Logger.Info("Login succeded. Current user sid: {0}, Ip:{1}, Country Code: {2}, Region: {3}", new object[]
				{
					userSession.E0WX0pIP2B(),
					"Unknown",
					this.zSqBLkttX7f.CountryCode,
					this.zSqBLkttX7f.TimeZone
				});
				Logger.Info(LogIdentity.Login(7) + "Login Finished successfully");
				// From here on the finally block leaves the state alone, so a later exception in
				// this method still propagates, but the user stays Logged_In.
				this.SetCurrentStatus(LoginStatus.Logged_In);
				this.currentLoginState.TenantId = this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId;
				this.currentLoginState.UserName = this.uxcBLAIs9m9.WAlBkp6nsAv().UserName;
				this.currentLoginState.ProgressMessage = string.Empty;
				this.currentLoginState.Sid = userSession.E0WX0pIP2B();
				this.NotifyLoginStatusChanged(this.currentLoginState);
				try
				{
					// Any exception while reading these settings turns Wi-Fi security off.
					// Otherwise it is on only when AutoWifiSecurity is true and AlwaysOnEnabled is
					// false; for example, true and true gives off.
					bool alwaysOnEnabled = this.uxcBLAIs9m9.WAlBkp6nsAv().AlwaysOnEnabled.Value;
					this.wifiSecurityService.Osr6NiOVW7(this.uxcBLAIs9m9.WAlBkp6nsAv().AutoWifiSecurity.Value && !alwaysOnEnabled);
				}
				catch (Exception ex2)
				{
					this.wifiSecurityService.Osr6NiOVW7(false);
					Logger.Error(ex2, "Error setting wifi service state after login");
				}
				// Both sets of listener notifications start at once and are not awaited before
				// idle monitoring is configured.
				Task sessionStartingTask = this.ForEachSessionAwareAsync((ISessionListener userSessionAware) => userSessionAware.OnSessionStarting(userSession));
				Task sessionStartedTask = this.ForEachSessionAwareAsync((ISessionListener userSessionAware) => userSessionAware.OnSessionStarted(userSession));
				try
				{
					if (Troubleshooting.IsEnabled())
					{
						this.idleMonitor.HpnBYig0tJT(Troubleshooting.IdleMonitoringEnabled());
						this.idleMonitor.srLBY2Zb2ZK(Troubleshooting.IdleTimeoutMinutes());
					}
					else
					{
						this.idleMonitor.HpnBYig0tJT(this.uxcBLAIs9m9.WAlBkp6nsAv().SignOutOnIdle.SignOutOnIdleEnabled);
						this.idleMonitor.srLBY2Zb2ZK(this.uxcBLAIs9m9.WAlBkp6nsAv().SignOutOnIdle.IdleTimeoutMinutes);
					}
					await this.idleMonitor.wi8BYhI84nD();
					Logger.Info($"Idle monitoring service started successfully: IsEnabled={this.idleMonitor.VY8BYD79HOA()}, IdleTimeoutMinutes={this.idleMonitor.DJKBYFF2LkQ()}");
				}
				catch (Exception ex3)
				{
					Logger.Error(ex3, "Failed to start idle monitoring service");
				}
				this.trustedServerManager.iUsKVeu7QG(ServiceSettings.Instance.TrustedWiredNetworks);
				this.trustedServerManager.wWCKs8Bbu9(ServiceSettings.Instance.TrustedWiredNetworksEnabled);
				// The login provider becomes Ready only after both notification sets finish.
				// ContinueWith runs whether they succeed or fault, and the continuation is not
				// awaited, so AfterLogin can return before it runs.
				Task.WhenAll(new Task[]
				{
					sessionStartingTask,
					sessionStartedTask
				}).ContinueWith((Task task) =>
				{
					this.connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
				});
			}
			finally
			{
				// The status is not Logged_In only when the try block threw before the Logged_In
				// step; this reset is not announced through NotifyLoginStatusChanged.
				if (this.GetCurrentStatus() != LoginStatus.Logged_In)
				{
					this.SetCurrentStatus(LoginStatus.Logged_Out);
					this.currentLoginState.LoginType = LoginType.None;
					this.connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
				}
			}
		}

		/// <summary>
		/// Decides whether security checks gate the SDP channel. For an implicit-token login, or
		/// when device state does not require checks, the check service is set to
		/// NotNeededForSpecificSignIn and the method returns. Otherwise it waits for BNYJOa9fwp and
		/// reads the status. Completed reports progress; Failed and DpcFailed close the channel,
		/// reset the service to Pending and throw SecurityCheckException or DpcException with the
		/// service's reason. Any other status returns without error.
		/// </summary>
		public async Task StartSdpChannel(CancellationToken cancellationToken = default(CancellationToken))
		{
			if (await this.IsSecurityCheckNotNeededForSpecificSignIn())
			{
				this.GetUiCallbacks()?.OnSecurityCheckStatusChanged(SecurityCheckStatus.NotNeededForSpecificSignIn);
				Logger.Trace("DPC check not required for Login With Implicit Token");
				this.GetSecurityCheckService().UYEJ9xtsrL(SecurityCheckStatus.NotNeededForSpecificSignIn);
				return;
			}
			// Unlike the implicit-token case, the UI is not sent a security-check status here.
			if (!this.zSqBLkttX7f.RequireSecurityChecks)
			{
				Logger.Trace("DPC check not required Security Checks configured as disable");
				this.GetSecurityCheckService().UYEJ9xtsrL(SecurityCheckStatus.NotNeededForSpecificSignIn);
				return;
			}
			this.ReportLoginProgress(ProgressMessageKeys.PerformingSecurityChecks);
			Logger.Trace("Detected security checks running, waiting for completion...");
			await this.GetSecurityCheckService().BNYJOa9fwp(cancellationToken);
			SecurityCheckStatus securityCheckStatus = this.GetSecurityCheckService().q27JIpl2By();
			switch (securityCheckStatus)
			{
			case SecurityCheckStatus.Completed:
				this.ReportLoginProgress(ProgressMessageKeys.SecurityCheckCompleted);
				break;
			case SecurityCheckStatus.Failed:
			{
				this.g7VBL9GGlML.TriggerClose();
				string failureReason = this.GetSecurityCheckService().BjZJMn9Ddx();
				// The failure reason is read before the service is reset to Pending.
				this.GetSecurityCheckService().UYEJ9xtsrL(SecurityCheckStatus.Pending);
				throw new SecurityCheckException(failureReason);
			}
			case SecurityCheckStatus.DpcFailed:
			{
				this.g7VBL9GGlML.TriggerClose();
				string dpcFailureReason = this.GetSecurityCheckService().BjZJMn9Ddx();
				this.GetSecurityCheckService().UYEJ9xtsrL(SecurityCheckStatus.Pending);
				throw new DpcException(dpcFailureReason);
			}
			}
		}

		/// <summary>
		/// Announces a state to the event first and then to loginSvcCallback, which must not be
		/// null. Entering Logging_In calls ENnBki15aKU(false) on Q0JBLt0DfDd. Reaching Logged_Out
		/// calls ENnBki15aKU(true) and HW5Bvu1PAkq on the session tracker. Logged_In and
		/// Logging_Out trigger no extra calls.
		/// </summary>
		private void NotifyLoginStatusChanged(LoginState state)
		{
			this.LoginStatusChanged?.Invoke(state);
			this.loginSvcCallback.OnLoginStatusChanged(state);
			if (state.Status == LoginStatus.Logging_In)
			{
				Logger.Info("User logged in");
				this.Q0JBLt0DfDd.ENnBki15aKU(false);
			}
			if (state.Status == LoginStatus.Logged_Out)
			{
				Logger.Info("User logged out");
				this.Q0JBLt0DfDd.ENnBki15aKU(true);
				this.sessionTracker.HW5Bvu1PAkq();
			}
		}

		/// <summary>
		/// Turns a stored session string into a Session or null. A null string gives null. A
		/// session with no refresh token is returned as it is unless its TCP token has expired, and
		/// one with an expired refresh token gives null. Otherwise RefreshTokens is retried every 5
		/// seconds while failures are network issues, and any other HTTP error gives null.
		/// Cancellation ends the loop, and a cancelled delay or a parse failure is logged and also
		/// gives null, so callers see no exception.
		/// </summary>
		private async Task<Session> RefreshSessionAsync(SmbWebApiClient smbApiClient, string previousSdpSession, SecurityIdentifier userSid, CancellationToken cancellationToken)
		{
			try
			{
				if (previousSdpSession == null)
				{
					return null;
				}
				Session session = Session.Parse(previousSdpSession);
				if (session.HasNoRefreshToken())
				{
					return session.HasTcpTokenExpired() ? null : session;
				}
				this.ReportLoginProgress(ProgressMessageKeys.AuthenticatingUser);
				if (!session.HasRefreshTokenExpired())
				{
					Stopwatch networkFailureStopwatch = new Stopwatch();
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
							Logger.Warn("Refreshing authentication tokens failed due to network problems, retrying in 5 seconds...");
							// The first network failure starts the stopwatch, and the first
							// failure at or after 60 seconds calls Op6BDSyJUGC and restarts it.
							// With 5-second delays that is about the thirteenth failure, and then
							// about every twelfth after that.
							if (!networkFailureStopwatch.IsRunning)
							{
								networkFailureStopwatch.Start();
							}
							else if (networkFailureStopwatch.ElapsedMilliseconds >= 60000L)
							{
								this.idleTimeoutSettings?.Op6BDSyJUGC();
								networkFailureStopwatch.Restart();
							}
						}
						await Task.Delay(5000, cancellationToken);
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Warn(exception, "Error restoring session");
			}
			return null;
		}

		/// <summary>
		/// Throws when the profile cannot be set up for the process owner; Login turns this plain
		/// Exception into the general sign-in error.
		/// </summary>
		public TGNSm5XVvbdUNjBdUFR CreateUserSessionAndLoadProfile(int clientPid)
		{
			SecurityIdentifier securityIdentifier = LoginServiceImpl.GetProcessOwnerSid(clientPid);
			TGNSm5XVvbdUNjBdUFR userSession = this.CreateUserSession(securityIdentifier);
			if (userSession == null)
			{
				throw new Exception($"Cannot create user session for pid {clientPid}");
			}
			return userSession;
		}

		/// <summary>
		/// Stores the SID in currentLoginState.Sid before XeQDE6YmWU is asked to accept the
		/// session, so the SID stays there even when null is returned. raIiQ9R999(false) is called
		/// only for an accepted session.
		/// </summary>
		private TGNSm5XVvbdUNjBdUFR CreateUserSession(SecurityIdentifier userSid)
		{
			TGNSm5XVvbdUNjBdUFR userSession = new TGNSm5XVvbdUNjBdUFR(userSid.Value);
			this.currentLoginState.Sid = userSid.Value;
			if (!this.uxcBLAIs9m9.XeQDE6YmWU(userSession))
			{
				return null;
			}
			this.uxcBLAIs9m9.raIiQ9R999(false);
			return userSession;
		}

		/// <summary>
		/// Get the owner SID of a process by its pid.
		/// </summary>
		/// <param name="pid"></param>
		/// <returns></returns>
		/// <exception cref="T:System.InvalidOperationException"></exception>
		private static SecurityIdentifier GetProcessOwnerSid(int pid)
		{
			// Process.GetProcessById throws ArgumentException when no running process has that id,
			// and that exception is not caught here.
			Process processById = Process.GetProcessById(pid);
			SecurityIdentifier securityIdentifier = processById.OwnerSid();
			if (securityIdentifier.IsNullSid())
			{
				throw new InvalidOperationException($"Failed to determine SID for process {processById.ProcessName} (pid:{pid})");
			}
			return securityIdentifier;
		}

		/// <summary>
		/// Public sign-out: it takes loginLock, as the login methods do, and performs a full
		/// sign-out that also logs the device out and clears the stored auth data.
		/// </summary>
		public async Task Logout(LogoutNotification logoutNotification)
		{
			try
			{
				await this.loginLock.WaitAsync("Logout");
				await this.LogoutInternal(logoutNotification, false);
			}
			finally
			{
				this.loginLock.Release("Logout");
			}
		}

		/// <summary>
		/// Tears down a signed-in session in this order: it stops idle monitoring, calls
		/// TriggerWaitClose on g7VBL9GGlML, awaits DE4fFdqRVG when disconnecting is not allowed,
		/// clears the profile session id and blocks auto sign-in, and terminates the VPN. Unless
		/// keepSession is set, it then logs the device out and clears auth data. It saves the
		/// profile, tells listeners the session ended, resets security checks and trusted networks,
		/// and sets Logged_Out. The status stays Logging_Out until that last step, and the early
		/// return makes a repeated call a no-op.
		/// </summary>
		private async Task LogoutInternal(LogoutNotification logoutNotification, bool keepSession = false)
		{
			if (this.currentLoginState.Status == LoginStatus.Logged_Out)
			{
				Logger.Trace(LogIdentity.Logout(1) + "LogoutImpl: _currentLoginState is Logged Out, bailing out");
				return;
			}
			this.GetUiCallbacks()?.OnSignOutStart();
			this.ReportLogoutProgress(ProgressMessageKeys.GracefulSignOut);
			Logger.Info(LogIdentity.Logout(1) + "Logout (" + logoutNotification?.Message + ")");
			try
			{
				await this.idleMonitor.GIJBYwJ53dJ();
				Logger.Info("Idle monitoring service stopped successfully");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to stop idle monitoring service");
			}
			this.g7VBL9GGlML.TriggerWaitClose();
			if (!this.GetCanDisconnect())
			{
				await this.swgStateUpdater?.DE4fFdqRVG();
			}
			this.uxcBLAIs9m9.WAlBkp6nsAv().SessionId = null;
			this.zSqBLkttX7f.CancelAutoSignIn = true;
			this.ReportLogoutProgress(ProgressMessageKeys.VpnAgentDestroyingTunnel);
			await this.GetVpnConnectionHost().Terminate("Sign out");
			this.tunnelManager.FBJsLib9hG();
			this.networkMonitor.m6BLJh7fRg();
			this.ReportLogoutProgress(ProgressMessageKeys.VpnAgentDestroyedTunnel);
			if (!keepSession)
			{
				await this.LogoutAndClearProfileAsync(this.uxcBLAIs9m9.WAlBkp6nsAv());
			}
			this.ReportLogoutProgress(ProgressMessageKeys.UpdatingUserProfile);
			this.uxcBLAIs9m9.pLPBkaENuiB(true, false);
			this.tunnelManager.FBJsLib9hG();
			this.networkMonitor.m6BLJh7fRg();
			// The ending session is captured before CurrentUserSession is cleared, so each
			// listener receives the session that just ended.
			TGNSm5XVvbdUNjBdUFR endedSession = this.zSqBLkttX7f.CurrentUserSession;
			this.ForEachSessionAware((ISessionListener userSessionAware) => userSessionAware.OnSessionEnded(endedSession));
			this.zSqBLkttX7f.CurrentUserSession = null;
			this.g7VBL9GGlML.TriggerClose();
			this.GetSecurityCheckService().iZpJx9TcKJ();
			this.trustedServerManager.wWCKs8Bbu9(false);
			this.trustedServerManager.iUsKVeu7QG(Array.Empty<TrustedWiredNetworkSetting>());
			WebApi.CurrentUser = new UnauthenticatedUser();
			this.SetCurrentStatus(LoginStatus.Logged_Out);
			this.currentLoginState.TenantId = this.uxcBLAIs9m9.WAlBkp6nsAv().TenantId;
			this.currentLoginState.UserName = this.uxcBLAIs9m9.WAlBkp6nsAv().UserName;
			this.currentLoginState.ProgressMessage = string.Empty;
			this.currentLoginState.Sid = string.Empty;
			this.currentLoginState.LoginType = LoginType.None;
			this.NotifyLoginStatusChanged(this.currentLoginState);
			this.GetUiCallbacks()?.OnSignOut(logoutNotification);
			this.connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
			// These NLog global diagnostics values are removed so log lines written after sign-out
			// do not carry the values set for the previous session.
			GlobalDiagnosticsContext.Remove("UserId");
			GlobalDiagnosticsContext.Remove("DeviceId");
			GlobalDiagnosticsContext.Remove("ServiceId");
			GlobalDiagnosticsContext.Remove("NetworkId");
			GlobalDiagnosticsContext.Remove("ServiceType");
			GlobalDiagnosticsContext.Remove("ClientAddress");
		}

		/// <summary>
		/// Runs on the thread pool. The two steps have separate try blocks, so a device logout that
		/// fails or returns false still turns off quick login and clears the profile's auth data.
		/// Errors are logged, and the returned task completes normally.
		/// </summary>
		private Task LogoutAndClearProfileAsync(UserProfile loginProfile)
		{
			return Task.Run(() =>
			{
				try
				{
					if (!this.zSqBLkttX7f.LogoutDevice())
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
				catch (Exception ex2)
				{
					Logger.Error(ex2, "Error clearing login info");
				}
			});
		}

		/// <summary>
		/// Each listener runs in its own try block, so one that throws does not stop the rest;
		/// errors are only logged.
		/// </summary>
		private void ForEachSessionAware(Action<ISessionListener> action)
		{
			foreach (ISessionListener userSessionAware in this.userSessionAwares)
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
		/// Only synchronous throws from action are caught here; a returned task that later faults
		/// makes the combined WhenAll task fault. With no listeners, the result is already
		/// complete.
		/// </summary>
		private Task ForEachSessionAwareAsync(Func<ISessionListener, Task> action)
		{
			List<Task> list = new List<Task>();
			foreach (ISessionListener userSessionAware in this.userSessionAwares)
			{
				try
				{
					list.Add(action(userSessionAware));
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Unexpected exception in one of userSessionAware actions");
				}
			}
			return Task.WhenAll(list);
		}

		/// <summary>
		/// Maps an exception to the user-facing error and tests types in the order written, so the
		/// first match wins. For SDP channel event exceptions, it uses the sign-out notification
		/// when SdpSignoutConditions says the event causes sign-out, and the general error
		/// otherwise. Certificate-registration, server-certificate, HTTP and integrity failures get
		/// their own title and message, and DpcException builds a DPC error from the exception.
		/// Anything else, such as the UnauthorizedAccessException from Login's issuer check, gets
		/// the general sign-in error.
		/// </summary>
		private LoginCallResult CreateLoginFailure(Exception exception)
		{
			Logger.Error(exception, "Login failed.");
			ILoginError loginError;
			if (exception is SdpChannelEventException eventException)
			{
				if (!SdpSignoutConditions.CausesSignOut(eventException.EventMessage, out SdpSignoutConditionNotification signoutNotification))
				{
					loginError = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.GeneralSignInErrorTitle, NotificationMessageKeys.GeneralSignInErrorMessage);
				}
				else
				{
					loginError = signoutNotification;
				}
			}
			else if (exception is SdpChannelCertRegException)
			{
				loginError = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.GeneralSignInErrorTitle, NotificationMessageKeys.GatewayErrorMessageShort);
			}
			else if (exception is SdpChannelServerCertificateException)
			{
				loginError = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.GatewayErrorTitle, NotificationMessageKeys.GatewayErrorMessage);
			}
			else if (exception is HttpClientException)
			{
				loginError = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.GeneralSignInErrorTitle, NotificationMessageKeys.GeneralSignInErrorMessage);
			}
			else if (exception is IntegrityCheckException)
			{
				loginError = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.IntegrityCheckErrorTitle, NotificationMessageKeys.IntegrityCheckErrorMessage);
			}
			else if (exception is DpcException dpcException)
			{
				loginError = NotificationResourceHelper.CreateDpcError(NotificationTitleKeys.DpcSecurityCheckFailedSignOutTitle, dpcException.uBPBudV4gsK());
			}
			else
			{
				loginError = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.GeneralSignInErrorTitle, NotificationMessageKeys.GeneralSignInErrorMessage);
			}
			return this.LoginFailed(loginError);
		}

		/// <summary>
		/// Protected virtual method for applying pre-login session state.<br />
		/// This method restores the VPN provider, sessions, and UI notifications<br />
		/// BEFORE the CM container is reinitialized for the Windows user.<br />
		/// </summary>
		/// <param name="state">Pre-login session state from Session0</param>
		/// <param name="windowsSid">Windows user SID</param>
		/// <param name="cancellationToken">Cancellation token for aborting restoration</param>
		/// <returns>Task</returns>
		protected internal virtual async Task ApplyPreLoginSessionAsync(SessionInfo state, string windowsSid, CancellationToken cancellationToken)
		{
			// Steps run in a fixed order. It restores the session, then announces Logging_In with
			// the pre-login tenant, user and SID, and copies the configuration to the user. It
			// runs the security checks, then announces Logged_In as Implicit, notifies listeners,
			// starts idle monitoring and marks the login provider Ready. The token is checked
			// explicitly once and then passed to the security checks. Every exception is logged
			// and rethrown, so AutoLoginWithSid decides between failing and falling back.
			try
			{
				Logger.Info("[PreLogin] Applying pre-login session state for Windows user " + windowsSid + ", backend UserId: " + state.UserId);
				Session sdpSession = await this.RestorePreLoginSessionAsync(state);
				cancellationToken.ThrowIfCancellationRequested();
				this.SetCurrentStatus(LoginStatus.Logging_In);
				this.currentLoginState.TenantId = state.UC3h7LWIOg().TenantId;
				this.currentLoginState.UserName = state.UC3h7LWIOg().UserName;
				this.currentLoginState.Sid = windowsSid;
				this.NotifyLoginStatusChanged(this.currentLoginState);
				Logger.Trace("[PreLogin] UI notified of login progress - QAUI is now responsive");
				await this.ApplyPreLoginConfiguration(state.UC3h7LWIOg(), sdpSession, windowsSid);
				await this.RunPreLoginSecurityChecksAsync(cancellationToken);
				this.SetCurrentStatus(LoginStatus.Logged_In);
				this.currentLoginState.LoginType = LoginType.Implicit;
				this.NotifyLoginStatusChanged(this.currentLoginState);
				await this.NotifySessionAwareServicesAsync(state, windowsSid);
				await this.StartIdleMonitoringAsync(sdpSession, windowsSid);
				Logger.Info("[PreLogin] Transition Summary: " + $"WindowsSid={windowsSid}, " + $"BackendUserId={state.UserId}, " + $"Network={state.NetworkId}, " + $"SessionAge={DateTime.UtcNow - state.qWJhjrsb6X()}, " + $"AutoLocation={state.OBohAtaVAf()}, " + $"Protocol={state.EpxhiahIBS()}");
				Logger.Info("[PreLogin] Session state applied successfully - user is now in normal post-login state");
				this.connectionDecisionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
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
		/// Validates the stored session before device state is touched. An expired TCP token, or a
		/// missing profile or tenant, throws InvalidOperationException, which AutoLoginWithSid
		/// treats as a reason to fall back to normal login. An SDP channel that is not Open only
		/// produces a warning. The returned task is already complete.
		/// </summary>
		private async Task<Session> RestorePreLoginSessionAsync(SessionInfo state)
		{
			Session session = Session.Parse(state.y9Kha6cYpw());
			if (session.HasTcpTokenExpired())
			{
				Logger.Error("[PreLogin] Session token expired");
				throw new InvalidOperationException("Pre-login session expired");
			}
			if (state.UC3h7LWIOg() == null || string.IsNullOrEmpty(state.UC3h7LWIOg().TenantId))
			{
				Logger.Error("[PreLogin] Cannot restore session: UserProfile or TenantId is null");
				throw new InvalidOperationException("Pre-login session has invalid user profile or tenant ID");
			}
			this.zSqBLkttX7f.Configure(state.UC3h7LWIOg().TenantId, session);
			this.zSqBLkttX7f.CheckAndLoadCertificates(state.UC3h7LWIOg().TenantId);
			if (this.g7VBL9GGlML.State != SdpChannelState.Open)
			{
				Logger.Warn("[PreLogin] SDP channel not open, may need to reopen");
			}
			return await Task.FromResult<Session>(session);
		}

		/// <summary>
		/// The chained assignment gives swgConfigManager, userConfigManager, globalConfigManager
		/// and deviceState.UserSid the same SID. Global and SWG config held in memory are saved
		/// under that SID. The SWG config is rebuilt from the device's current enabled flag and the
		/// existing rules, and the UI is told the resulting SWG state with no error. The task is
		/// complete when it is returned.
		/// </summary>
		private Task ApplyPreLoginConfiguration(UserProfile loginProfile, Session sdpSession, string clientProcSid)
		{
			SwgDeviceState deviceState = this.zSqBLkttX7f;
			string sid = this.swgConfigManager.Sid = (this.userConfigManager.Sid = clientProcSid);
			deviceState.UserSid = (this.globalConfigManager.Sid = sid);
			if (this.globalConfigManager.GlobalConfig != null)
			{
				this.globalConfigManager.SaveConfig(clientProcSid, this.globalConfigManager.GlobalConfig);
				Logger.Trace("[PreLogin] GlobalConfig copied from Session0 to Windows user directory");
			}
			if (this.swgConfigManager.SwgConfig != null)
			{
				this.swgConfigManager.SaveConfig(clientProcSid, new SwgConfig
				{
					IsEnabled = this.zSqBLkttX7f.IsSwgEnabled,
					Rules = this.swgConfigManager.SwgConfig.Rules
				});
				Logger.Trace("[PreLogin] SwgConfig copied from Session0 to Windows user directory");
				this.GetUiCallbacks()?.OnSwgEnabledChanged(new SwgStateAndError
				{
					Enabled = this.zSqBLkttX7f.IsSwgEnabled,
					IsError = false
				});
			}
			this.ApplyUserProfile(loginProfile, sdpSession, clientProcSid);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Security checks are restarted only when device state requires them and none is already
		/// in progress: the status is reset to Pending, and gntJK01p8S is called with the session,
		/// tenant and device id. StartSdpChannel then waits for the result. On a DPC or
		/// security-check failure, the VPN is terminated with a matching reason before the
		/// exception is rethrown.
		/// </summary>
		private async Task RunPreLoginSecurityChecksAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				if (this.zSqBLkttX7f.RequireSecurityChecks && this.GetSecurityCheckService().q27JIpl2By() != SecurityCheckStatus.InProgress)
				{
					Logger.Info($"[PreLogin] Triggering deferred DPC (previous status: {this.GetSecurityCheckService().q27JIpl2By()})");
					this.GetSecurityCheckService().UYEJ9xtsrL(SecurityCheckStatus.Pending);
					this.GetSecurityCheckService().gntJK01p8S(this.zSqBLkttX7f.SdpSession, this.zSqBLkttX7f.TenantId, this.zSqBLkttX7f.DeviceId);
				}
				await this.StartSdpChannel(cancellationToken);
				Logger.Info("[PreLogin] Security checks completed successfully");
			}
			catch (DpcException ex)
			{
				Logger.Error(ex, "[PreLogin] DPC check failed during pre-login session restore");
				await this.GetVpnConnectionHost().Terminate("DPC Security check failed");
				throw;
			}
			catch (SecurityCheckException ex2)
			{
				Logger.Error(ex2, "[PreLogin] Security check failed during pre-login session restore");
				await this.GetVpnConnectionHost().Terminate("Security check failed");
				throw;
			}
		}

		/// <summary>
		/// Hands loginProfile to nnkBkPmsH1A, then stores the protected session and enables quick
		/// login on the current profile before saving it. When a UserConfig is loaded, it is also
		/// saved under the user's SID.
		/// </summary>
		private void ApplyUserProfile(UserProfile loginProfile, Session sdpSession, string clientProcSid)
		{
			this.uxcBLAIs9m9.nnkBkPmsH1A(loginProfile);
			this.uxcBLAIs9m9.WAlBkp6nsAv().ProtectedSdpSession = StringProtection.Protect(sdpSession.ToString());
			this.uxcBLAIs9m9.WAlBkp6nsAv().QuickLoginEnabled = true;
			this.uxcBLAIs9m9.pLPBkaENuiB(true, false);
			Logger.Info("User profile applied with session persistence enabled: " + loginProfile.UserID);
			if (this.userConfigManager.UserConfig != null)
			{
				this.userConfigManager.SaveConfig(clientProcSid, this.userConfigManager.UserConfig);
				Logger.Trace("[PreLogin] UserConfig copied from Session0 to Windows user directory");
			}
		}

		/// <summary>
		/// Makes the Windows SID the current user session, calls jkGBAQVqNjt on the pre-login
		/// store, and starts both listener notifications without awaiting them, so the method
		/// returns before the listeners finish and their faults are not observed here.
		/// </summary>
		private async Task NotifySessionAwareServicesAsync(SessionInfo state, string windowsSid)
		{
			TGNSm5XVvbdUNjBdUFR userSession = new TGNSm5XVvbdUNjBdUFR(windowsSid);
			this.zSqBLkttX7f.CurrentUserSession = userSession;
			this.preLoginSessionStore.jkGBAQVqNjt();
			Logger.Trace("[PreLogin] VPN service restoration marked - VpnSvc will skip Launch/Terminate");
			Logger.Trace($"[PreLogin] Notifying {this.userSessionAwares.Count<ISessionListener>()} session-aware services");
			_ = this.ForEachSessionAwareAsync((ISessionListener userSessionAware) => userSessionAware.OnSessionStarting(userSession));
			_ = this.ForEachSessionAwareAsync((ISessionListener userSessionAware) => userSessionAware.OnSessionStarted(userSession));
			await Task.CompletedTask;
		}

		/// <summary>
		/// Session tracking starts before the settings check, so it runs even when the profile has
		/// no SignOutOnIdle settings and idle monitoring is skipped. A failure to start the monitor
		/// is logged, not thrown.
		/// </summary>
		private async Task StartIdleMonitoringAsync(Session sdpSession, string windowsSid)
		{
			this.sessionTracker.ArgBvg0y4m2(sdpSession);
			Logger.Info("Auto-logout service started for user " + windowsSid);
			try
			{
				if (this.uxcBLAIs9m9.WAlBkp6nsAv()?.SignOutOnIdle == null)
				{
					Logger.Warn("Cannot start idle monitoring: CurrentUserProfile or SignOutOnIdle is null");
					return;
				}
				this.idleMonitor.HpnBYig0tJT(this.uxcBLAIs9m9.WAlBkp6nsAv().SignOutOnIdle.SignOutOnIdleEnabled);
				this.idleMonitor.srLBY2Zb2ZK(this.uxcBLAIs9m9.WAlBkp6nsAv().SignOutOnIdle.IdleTimeoutMinutes);
				await this.idleMonitor.wi8BYhI84nD();
				Logger.Info($"Idle monitoring started: IsEnabled={this.idleMonitor.VY8BYD79HOA()}, IdleTimeoutMinutes={this.idleMonitor.DJKBYFF2LkQ()}");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to start idle monitoring");
			}
		}

		/// <summary>
		/// Removes the idle-state and profile-changed handlers added in the constructor; any error
		/// during disposal is logged rather than thrown.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (this.idleMonitor != null)
				{
					this.idleMonitor.nhDBY7KmBD6(new EventHandler<IdleStateChangedEventArgs>(this.OnIdleStateChanged));
				}
				if (this.uxcBLAIs9m9 != null)
				{
					this.uxcBLAIs9m9.INliV8T1Pg(new EventHandler(this.OnProfileChanged));
				}
				this.loginLock?.Release("Dispose");
				this.loginCancellation?.Dispose();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error during LoginSvc disposal");
			}
		}

		private LoginCallResult LoginFailed(ILoginError error = null)
		{
			return new LoginCallResult
			{
				LoginSucceeded = false,
				Error = error
			};
		}

		/// <summary>
		/// NewSdpChannelOpened is true on this result, whereas the same-user relaunch and pre-login
		/// restore results in AutoLoginWithSid report false.
		/// </summary>
		private LoginCallResult LoginSucceeded()
		{
			return new LoginCallResult
			{
				LoginSucceeded = true,
				NewSdpChannelOpened = true
			};
		}

		/// <summary>
		/// Stops the monitor and then starts it again; if stopping throws, the start is skipped and
		/// the error is logged.
		/// </summary>
		private async Task RestartIdleMonitoringAsync()
		{
			try
			{
				await this.idleMonitor.GIJBYwJ53dJ();
				await this.idleMonitor.wi8BYhI84nD();
				Logger.Info("Idle monitoring service restarted with new settings");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to restart idle monitoring service with new settings");
			}
		}
	}
}
