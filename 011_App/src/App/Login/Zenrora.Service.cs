using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Threading;
using ConfigManagerApi;
using ConfigManagerApi.Constants;
using NLog;
using DorlaTor.Service;
using DorlaTor.Service.DPCService;
using DorlaTor.Core;
using DorlaTor.Core.CrossSolutionEvents;
using DorlaTor.Core.CrossSolutionEvents.Model.Events.Kernel;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Modules.ProcessPID;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Security;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SdpValidatorApi;
using DorlaTor.Core.Security.Certificate.Store;
using DorlaTor.Core.Security.Certificate.Manager;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiEntities;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.ApplicationControl;
using DorlaTor.Service.DPCService.consts;
using CryptoProcessingService;
using IPCService;
using Zenrora.WireGuard.API.Entities;
using Systems.SDP_V2.Api;
using DorlaTor.Service.Authentication.Sso;
using SdpSessionManagement;
using UserSessions;
using SessionEvents;
using SettingsStorage;
using NetworkPolicyChecks;
using Errors;
using TrustedNetworkSettings = DorlaTor.Service.ServiceSettings;

namespace App.Login
{
    public partial class LoginService : SdpChannelServiceBase, ILoginSvc, IUserSessionManager
    {
        internal static LoginDecision EvaluateLoginDecision(string loggedInSid, string requestedSid, bool allowFirstLogin, bool allowUserSwitch)
        {
            var isNoUserLoggedIn = string.IsNullOrWhiteSpace(loggedInSid);
            if (!isNoUserLoggedIn && string.Equals(loggedInSid, requestedSid, StringComparison.OrdinalIgnoreCase))
            {
                return LoginDecision.SameUser;
            }

            if (!isNoUserLoggedIn)
            {
                return allowUserSwitch ? LoginDecision.Proceed : LoginDecision.SwitchRejected;
            }

            if (!(allowUserSwitch & allowFirstLogin))
            {
                return LoginDecision.Skip;
            }

            return LoginDecision.Proceed;
        }

        private LoginCallResult HandleUserSwitchDisabled(string loggedInUser, string newUser)
        {
            Log2.Info(
                $"Switch user reassignment is disabled by the tenant policy. " +
                $"User switch detected from {loggedInUser} to {newUser}");
            return CreateFailedLoginResult(NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginError, NotificationMessageKeys.ForeignUserLogin));
        }

#if LOGIN_REPEATED_MEMBERS // repeats AutoLoginWithSid in AlveDor.Ipc.cs, the copy that is built
        /// <summary>
        /// Attempts automatic login using the user's SID.
        /// This method is called by the Session Manager when WFP events occur.
        /// </summary>
        /// <param name="clientProcSid">User's SID (required)</param>
        /// <param name="userPrincipalName">User principal name (UPN) (e.g., "user@domain.example")</param>
        /// <param name="skipSso">When true, skip browser-based SSO fallback and return error immediately for cert reg failures</param>
        public async Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier clientProcSid, string userPrincipalName, bool skipSso = false)
        {
            await semaphoreSlim.WaitAsync();
            var semaphoreReleased = false;
            try
            {
                var sid = clientProcSid.Value;
                var isNoUserLoggedIn = string.IsNullOrWhiteSpace(sid) || ConfigurationManager.NO_USER.Equals(sid);

                var currentProgressMsg =
                    isNoUserLoggedIn ? ProgressMessageKeys.ConnectingToDorlaTor : ProgressMessageKeys.LoggingIn;
                lf51tTYzADW3OQ997orG(loginState);
                ReportConnecting(currentProgressMsg);
                var loginResult = new LoginCallResult();
                var loginSucceeded = false;
                try
                {
                    // detecting session 0
                    var currentSessionID = DorlaTor.Service.Win32Utilities.Session0CheckHelper.GetCurrentSessionId();
                    Log2.Info($"Current session ID: {currentSessionID}");
                    if (currentSessionID == 0)
                    {
                        loginResult = await PreeLogin(clientProcSid, userPrincipalName);
                        lnzHJklAvC("loginState", loginState);
                        loginSucceeded = loginResult.Error is null;
                        if (loginSucceeded)
                            LFOQWvnKVU(null, CertificateManager);
                    }
                    else
                    {
                        Log2.Info("Starting phase2 of pre login");
                        // Restore the previous session state before AutoLoginController starts its initialization
                        await RestorePreLoginSessionAfterServiceRestart(clientProcSid, userPrincipalName);
                        Log2.Info("Finishing phase2 of pre login - applying state and returning");
                        await ApplyPreLoginState(loginState, sid, svvZrWkc87svd7GG6Li7.CancelKAddDllOcTD6uBSy());
                        Log2.Info("Finishing phase2 of pre login - applying state and returning - success");
                        loginSucceeded = true;
                    }
                }
                catch (Exception ex)
                {
                    loginResult = MapLoginException(ex);
                }
                finally
                {
                    semaphoreSlim.Release();
                    semaphoreReleased = true;
                    if (loginState.Status == DorlaTor.Core.Ipc.Service.LoginStatus.Connecting)
                    {
                        SetLoginStatus(LoginStatus.None);
                    }
                }

                bool isDpcRestrictionError = DPCService.HasDpcRestrictionError(loginResult?.Error);
                if (loginSucceeded && !isDpcRestrictionError)
                {
                    Log2.Info("Login pipeline completed, starting initialization wait task for service readiness check");
                    // Fire the check to the background
                    _ = Task.Run(() => architectureTaskManager.StartInitializationWaitTask(IsServiceInitialized));
                }

                return loginResult!;
            }
            catch (Exception ex)
            {
                if (!semaphoreReleased) semaphoreSlim.Release();
                Log2.Error(ex, "Unexpected error in PreloginAndLogin");
                return CreateFailedLoginResult(NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginError, NotificationMessageKeys.GeneralLoginError));
            }
        }
#endif
        /// <summary>
        /// Gets the current login state synchronously, without blocking immediately on a semaphore, as it happens regularly.
        /// </summary>
        /// <returns>current login state.</returns>
        public Task<LoginState> GetLoginStatus()
        {
            loginState.SwgEnabled = CertificateManager?.IsSwgEnabled ?? false;

            if (loginState.Status != DorlaTor.Core.Ipc.Service.LoginStatus.None)
            {
                // Read the latest DPC status on every call so the IPC layer always delivers the current value
                // to the UI.
                loginState.DpcCheckSucceeded = GetSessionRegistry()?.GetBundle()?.GetComplianceStatus() switch
                {
                    DPCComplianceStatus.Compliant => true,
                    DPCComplianceStatus.NonCompliant => false,
                    _ => null
                };
            }

            return Task.FromResult(loginState);
        }

        /// <summary>
        /// Updates the current idle time in the native provider.<br/>
        /// Note that this method always completes, any errors are caught and logged.<br/>
        /// Any exceptions thrown by this method will surface as UnobservedException outside the IPC calling area.
        /// </summary>
        public Task UpdateIdleTimeAsync(TimeSpan idleTime)
        {
            try
            {
                idleTimeProvider.SetIdleTime(idleTime);
            }
            catch (Exception e)
            {
                Log2.Warn(e, "Failed to update idle time in provider");
            }

            return Task.CompletedTask;
        }

        private void ReportConnecting(ProgressMessageKeys progressMsg)
        {
            SetLoginStatus(LoginStatus.Connecting);
            loginState.ProgressMessage =
                NotificationResourceHelper.ToResourceKey(progressMsg);
            NotifyLoginStateChanged(loginState);
        }

        private void ReportProgressStep(ProgressMessageKeys progressMsg)
        {
            SetLoginStatus(LoginStatus.LoggingOut);
            loginState.ProgressMessage =
                NotificationResourceHelper.ToResourceKey(progressMsg);
            NotifyLoginStateChanged(loginState);
        }

#if LOGIN_REPEATED_MEMBERS // repeats CheckAndGenerateCertificates in LoginService.SdpAndSso.cs, the copy that is built
        /// <summary>
        /// Checks all available trusted networks if there are any wrong definitions (currently old windows path patterns).
        /// Generates new client certificate if missing or has a wrong path pattern.
        /// Store calculate thumbprint for the new client certificate.
        /// </summary>
        private async Task<CertificateUpdateResult> CheckAndGenerateCertificates(string tenantId, CancellationToken cancellationToken)
        {
            Log2.Info("Checking certificates...");

            bool trustedNetworkChanged = false;
            string newClientCertThumbprint = null;
            var trustedNetworks = NetworkUtils.TrustedNetworks;
            var webServers = NetworkUtils.TrustedWebServers;

            foreach (var tw in trustedNetworks)
            {
                if (tw.IsWrongPathPattern())
                {
                    trustedNetworkChanged = true;
                    Log2.Info($"Updating wrong path pattern in trusted network definition {tw}");
                    tw.UpdatePathPattern();
                }
            }

            var clientTrustedNetwk = trustedNetworks.FirstOrDefault(t => t.IsClientTrustedNetworkDefinition(tenantId));
            Log2.Info("Valid client trusted network: " + (clientTrustedNetwk != null));
            if (clientTrustedNetwk != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var requestWebCertAction = new Func<byte[]>(() =>
                {
                    using var apiClient = new SaferEntWebApiClient(tenantId, NorthHighwayService.Instance, CertificateManager);
                    var result = apiClient.GetTrustedCert<byte[]>();
                    return result;
                });

                var reqCertAction = new Func<IEnumerable<CertParseResponse>>(() =>
                {
                    using var apiClient = new SaferEntWebApiClient(tenantId, NorthHighwayService.Instance, CertificateManager);
                    var certsResult = apiClient.GetTrustedCerts();
                    return certsResult;
                });

                var isWebCertMatchAction = new Func<string, bool>(x => !clientTrustedNetwk.CertificatesThumbprint.Equals(x, StringComparison.InvariantCultureIgnoreCase));
                var newThumbprint = CertificateHandler.SafeRequestTrustedCert(

                   requestWebCertAction,
                   isWebCertMatchAction,
                   reqCertAction,
                   CertificateType.Cert_Type_Client);

                cancellationToken.ThrowIfCancellationRequested();
                Log2.Info($"new thumbprint for client trusted network = {newThumbprint}");
                if (!string.IsNullOrEmpty(newThumbprint))
                {
                    trustedNetworkChanged = true;
                    newClientCertThumbprint = newThumbprint;
                    Log2.Info($"Updating client trusted network definition " +
                                $"with new certificate thumbprint {newThumbprint}");

                    clientTrustedNetwk.CertificatesThumbprint = newThumbprint;
                }
            }

            Log2.Info("Checking any existing Web Server certificates");
            string newWebServerCertificate = null;
            foreach (var webServer in webServers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Log2.Info($"Generating new certificate for URL {webServer.Id}");
                string newWebServerCertThumbprint = CertificateHandler.GenerateNewCert
                    (
                        CertificateType.Cert_Type_Server,
                        webServer.Id
                    );

                cancellationToken.ThrowIfCancellationRequested();
                Log2.Info($"New thumbprint for server {webServer} is = {newWebServerCertThumbprint}");
                if (!string.IsNullOrEmpty(newWebServerCertThumbprint))
                {
                    trustedNetworkChanged = true;
                    newWebServerCertificate = newWebServerCertThumbprint;
                    Log2.Info($"Updating Client Web server " +
                                $"with new certificate thumbprint {newWebServerCertThumbprint}");
                    webServer.CertificatesThumbprint = newWebServerCertThumbprint;
                }
            }

            return new CertificateUpdateResult(
                wasChanged: trustedNetworkChanged,
                newClientCertThumbprint: newClientCertThumbprint,
                newWebServerCertThumbprint: newWebServerCertificate);
        }
#endif
#if LOGIN_UNREACHED_FRAGMENTS // nothing calls it, and the names it calls stand nowhere (README: files left out)
        /// <summary>
        /// Callback for SDPv2 verification status events.
        /// Called when the SSO OTC callback is received after browser authentication.
        /// </summary>
        private async Task StartBackgroundTasksAsync()
        {
            Log2.Info("SDP verification status received - navigating to DeviceIdentityPage");
            SetLoginStatus(LoginStatus.RedirectUrl);
            loginStateListener?.Invoke(loginState);
            loginCallback.OnLoginStatusChanged(loginState);

            var deviceIdentityUrl = $"{BrowserAuthParamsBuilder.ReActUri}/{BrowserAuthParamsBuilder.DeviceIdentityPageRelativeUrl}";

            // Add SID to URL if available
            var sid = loginState.Sid;

            // report sid
            TelemetriesUtils.ReportTelemetries(new()
            {
                { "sid", sid is not null },
                { "sid_length", sid?.Length ?? 0 },
                { "loginstate_sid", loginState.Sid },
            });

            if (!string.IsNullOrEmpty(sid))
                deviceIdentityUrl += $"?sid={Uri.EscapeDataString(sid)}";

            Log2.Info($"[SDPv2] Navigating to DeviceIdentityPage: {deviceIdentityUrl}");

            // Open embedded browser with DeviceIdentityPage URL
            var browserOpened = DorlaTor.Core.Utils.OpenEmbeddedBrowserForUrl(deviceIdentityUrl);
            if (browserOpened)
            {
                Log2.Info("[SDPv2] DeviceIdentityPage browser opened");
            }
            else
            {
                Log2.Warn("[SDPv2] Failed to open embedded browser for DeviceIdentityPage");
            }
        }
#endif

#if LOGIN_REPEATED_MEMBERS // repeats AfterLogin in LoginService.AfterLogin.cs, the copy that is built
        /// <summary>
        /// Called after a successful login, to populate the shared state and call the relevant <see cref="items"/>.
        /// When SMB mode, user session is in state0.
        /// When Legacy mode, we want to explicitly switch to the user-session in a way that the user-session is displayed.
        /// </summary>
        /// <param name="userSession">userSession reference</param>
        /// <param name="currentSession">currentSession to save as persistent state.</param>
        /// <param name="tenantId">Tenant Id used to log in the current user.</param>
        /// <param name="userName">Username.</param>
        /// <param name="cleanCertificates">When true, client certificates will be cleanup.</param>
        protected internal virtual async Task AfterLogin(SettingsStore userSession, Session currentSession, string tenantId,
            string userName, bool cleanCertificates = false)
        {
            await ComplianceWebApiWorkflow.Instance.StartDpcCheck();

            var userSid = userSession.Sid;
            OnUserLoggedIn(userSid);
            SetDpcStatus();
            SetLoginStatus(LoginStatus.Connected);
            loginState.SessionToken = (userSession as SmbUserSession)?.SessionToken ?? string.Empty;
            SetIsFirstLogin(false);
            SetTenantId(tenantId);
            SetUserName(userName);
            SetAModeSmupCounter(Session.AmSmupCounter);

            var lastKnownPrincipalName = gkDoAkKTc9jkQtGdzey.HNWUFVIC348();
            Log2.Info(
                $"[Post-login profile fetch] lastKnownPrincipalName: {lastKnownPrincipalName} userSid={userSid}");

            try
            {
                // Fetch profile
                if (GetServiceMode() == ZenroraServicePipeMessageDispatcher.ServiceMode.User)
                {
                    var profile = await FetchAndTrackLicenseStateAsync(c =>
                            VGlW4lIxhgmW7H7L51Fw(userSession, currentSession, null, userSid, c),
                        tenantId,
                        userSid);

                    LFOQWvnKVU(false, gkDoAkKTc9jkQtGdzey);
                    SLuofwBmBh(profile);
                }

                await FetchSwgConfig();

                //validate always-on
                CheckSwgAlwaysOn();

                // load map with remote setting
                var managementServerAddress =
                   VGlW4lIxhgmW7H7L51Fw(userSession, currentSession, null, userSid).RemoteAddress;

                List<Port> defaultPorts;

                using (var apiClient =
                       new SaferEntWebApiClient(CertificateManager.TenantId, NorthHighwayService.Instance, null))
                {
                    // get vpn local ports definition from tenant remote settings
                    var settingsResult = apiClient.GetRemoteSettings();
                    var localPorts = settingsResult.PortSetting?.LocalPorts ?? [];

                    // set the local ports for the current feature set
                    gkDoAkKTc9jkQtGdzey.PortList = localPorts;

                    // get default ports from system settings
                    var systemSettings = apiClient.GetSystemSettings();

                    if (!Uri.TryCreate(configurationManager.KeyValueStorage.getValue(CMKeyValueDomain.TenantBase.WireguardAPI()), UriKind.Absolute, out Uri uriResult))
                        Log2.Error("Wg endpoint url is not valid uri");
                    else if (!string.IsNullOrEmpty(managementServerAddress))
                        ServiceIdentityClient.Reset();

                    Log2.Warn($"Set port from tenant remote settings = {localPorts}");
                    defaultPorts = systemSettings?.GlobalVpnSettings?.DefaultPorts ?? [];
                    Log2.Warn($"Set port from tenant system settings = {defaultPorts}");
                }

                StartManagementConnection(managementServerAddress);

                await ProtocolManager.Instance.SetProtocolMapForTunnel(NorthHighwayService.Instance, VGlW4lIxhgmW7H7L51Fw(userSession, currentSession, null, userSid),
                    defaultPorts);

#if PRODUCTION
                Log2.Info("Revoking admin Privileges ");
                PrivilegedActionManager.Instance.Do(() =>
                {
                    var adAclHandler = new AdAclHandler();
                    adAclHandler.SetUserReadOnlyAccess(Systems.User.CurrentLoginedUser.Instance.SID);
                });
#endif
                await RecheckTrustedNetworkAfterTeardown(userSid, targetStateForRollback: gkDoAkKTc9jkQtGdzey);

                await CheckCertificateDates(userSid);

                IpcServer.Instance?.dS9TglcFLYn(SessionStore.z6tTEuOu0fD() == 0
                                                ? VhJfcwgHliiSnhsK1Mkf.kXC6FPxvamW.LahOeuwOxhd(userSid)
                                                : VhJfcwgHliiSnhsK1Mkf.unknown);
                // Network Connectivity Stabiliser check for Notification system
                VhJfcwgHliiSnhsK1Mkf.kXC6FPxvamWTask(IsConnErrorNotified);

                clean_server_cert(cleanCertificates);

                // Firing post login actions
                await DataPlaneServiceIpcClient.Instance.InstallDefaultWireguardServerCert();

                LxewgtYlxVoy0OpN8j28.WXhEfcZTGr9.RunToCompletion(() => ExecuteWireguardTask(userSid, targetStateForRollback: gkDoAkKTc9jkQtGdzey));
                VdhP2RYZToLu7mdGZVrd.zZsMNOcO4pGTask();
            }
            catch (SdpChannelEventException aex)
            {
                Log2.Error(aex, "Fatal error in after login block - Exception was thrown from sdp event channel");
                throw;
            }
            catch (WebApiException aex)
            {
                Log2.Error(aex, "Fatal error in after login block - Exception was thrown from APIs");
                throw;
            }
            catch (Exception ex)
            {
                Log2.Error(ex.InnerException, "Fatal error in after block - Exception was thrown from system ");
                throw;
            }
        }
#endif
#if LOGIN_UNREACHED_FRAGMENTS // nothing calls it, and the names it calls stand nowhere (README: files left out)
        /// <summary>
        /// Toggles user sessions to switch and make the specified user session, the current active user session.
        /// This only does something when the service runs in user mode.
        /// No exceptions are thrown.
        /// </summary>
        public async Task EnsureUserSessionActive(System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                if (GetServiceMode() != ZenroraServicePipeMessageDispatcher.ServiceMode.User) return;
                var currentSid = IntPtr.Size == 8
                    ? SessionStore.GetCurrentUserProfile().UserSid
                    : AndijJaX5JZCS8CwkAK7.NOYY4JUSXEs8xhRL1lLC(loginState.TenantId, loginState.UserName);
                var sid = new SecurityIdentifier(currentSid);
                var su = DVMyNowDH8K0ukublCrw.fjQMAa2OwuP(DorlaTor.Core.Ipc.Service.LoginStatus.None, LoginType.SsoLogin,
                    loginState.TenantId, loginState.UserName, sid);
                if (su == null) return;
                var session = CreateUserSessionAndLoadProfile(sid);
                if (session is null)
                {
                    throw new Exception("Cannot load user profile");
                }

                var currentSessionObj =
                    VGlW4lIxhgmW7H7L51Fw(session, SessionStore.GetCurrentUserProfile(), null);
                await UnitTestsHelper.Instance.UnitTestsLockMutex(cancellationToken);
                await DataPlaneServiceIpcHelper.EnsureRemoteSessionFor(su, currentSessionObj, cancellationToken);
            }
            catch (Exception exception)
            {
                Log2.Error(exception, $"Session Manager - error while toggle session explicitly");
            }
        }
#endif

        private void NotifyLoginStateChanged(LoginState state)
        {
            loginStateListener?.Invoke(state);
            loginCallback.OnLoginStatusChanged(state);
            if (state.Status == LoginStatus.Connected)
            {
                Log2.Info("User logged in");
                ConnectionWaiter.SetChannelActive(false);
            }

            if (state.Status == LoginStatus.None)
            {
                Log2.Info("User logged out");
                ConnectionWaiter.SetChannelActive(true);
                profileWatcher.StopTracking();
            }
        }

        internal static SdpResolution? EvaluateSessionRestorability(Session session)
        {
            if (!session.IsRestorable())
            {
                return SdpResolution.Discard;
            }

            if (!session.HasNoRefreshToken())
            {
                return null;
            }

            return SdpResolution.ReuseWithoutRefresh;
        }

        internal static SdpResolution ClassifyHttpError(HttpClientException exception)
        {
            if (exception.HttpStatus.HasValue
                && ((int)exception.HttpStatus.Value >= 500 || exception.HttpStatus.Value == HttpStatusCode.TooManyRequests))
            {
                return SdpResolution.Retry;
            }

            return SdpResolution.Discard;
        }

        private void RefreshConfigBeforeLogin(SecurityIdentifier userSid)
        {
            Log2.Info("Refreshing config manager - before login - changing user to " + userSid.Value);
            configurationManager.Refresh(CertificateManager.InstallationId, userSid.Value);
            Log2.Info("phase[1/3 of identity] - before login - setting environment: " + DorlaTor.Core.ConfigurationManager.CurrentEnvironment);
            configurationManager.Identity.setEnvironment(DorlaTor.Core.ConfigurationManager.CurrentEnvironment);
            var tenantId = configurationManager.Identity.getTenantId();
            var userId = configurationManager.Identity.getUserId();
            if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(userId))
            {
                Log2.Info("[Identity migration] identity already complete after refresh - no migration needed");
                return;
            }

            if (userConfigManager.LoadConfig(userSid.Value)
                && !string.IsNullOrEmpty(userConfigManager.UserConfig?.TenantId)
                && !string.IsNullOrEmpty(userConfigManager.UserConfig?.UserId))
            {
                Log2.Info("phase[2/3 of identity] - before login - migrating tenant id from legacy user config: " + userConfigManager.UserConfig.TenantId);
                configurationManager.Identity.setTenantId(userConfigManager.UserConfig.TenantId);
                Log2.Info("phase[3/3 of identity] - before login - migrating user id from legacy user config: " + userConfigManager.UserConfig.UserId);
                configurationManager.Identity.setUserId(userConfigManager.UserConfig.UserId);
                return;
            }

            Log2.Info("[Identity migration] identity incomplete and no legacy user config for this SID - first-time login, skipping restore");
        }

        /// <summary>
        /// Toggles user sessions to switch and make the specified user session, the current active user session.
        /// </summary>
        /// <param name="pid">User process ID (from Windows).</param>
        public SettingsStore CreateUserSessionAndLoadProfile(int pid)
        {
            var sid = GetProcessOwnerSid(pid);
            var result = CreateUserSessionAndLoadProfile(sid);
            if (result == null)
            {
                throw new Exception($"Cannot create user session for pid {pid}");
            }

            return result;
        }

        /// <summary>
        /// Toggles user sessions to switch and make the specified user session, the current active user session.
        /// </summary>
        /// <param name="userSid">User SID (from Windows).</param>
        protected internal virtual SettingsStore CreateUserSessionAndLoadProfile(SecurityIdentifier userSid)
        {
            SettingsStore result = new SettingsStore(userSid.Value);
            loginState.Sid = userSid.Value;

            if (!SessionStore.LoadUserProfile(result))
            {
                return null;
            }

            SessionStore.SetNeedsSave(false);
            return result;
        }

        private static SecurityIdentifier GetProcessOwnerSid(int pid)
        {
            var psi = Process.GetProcessById(pid);
            var sid = psi.OwnerSid();
            if (Win32ProcessExtensions.IsNullSid(sid))
            {
                throw new InvalidOperationException($"Failed to determine SID for process {psi.ProcessName} (pid:{pid})");
            }

            return sid;
        }

        /// <summary>
        /// Logs the current user out.
        /// </summary>
        public async Task Logout(LogoutNotification logoutNotification)
        {
            if (logoutNotification.IsWindowsMSTeardown)
            {
                Log2.Info("Windows MS mode teardown — ignoring logout for trusted networks");
                SetLoginStatus(LoginStatus.None);
                return;
            }

            await LogoutAsync(logoutNotification);
        }
#if LOGIN_REPEATED_MEMBERS // repeats LogoutImpl in LoginService.LoginAndLogout.cs, the copy that is built
        /// <summary>
        /// Logs the current user out.
        /// </summary>
        /// <param name="logoutNotification">Logout notification (cause, source, message).</param>
        /// <param name="keepSession">When true, skips all WireGuard teardown, certificate cleanup,
        /// and SwitchSessionTo(Legacy) — the user session stays in State0 so the SSO embedded
        /// browser can complete the authorization code exchange using the state0 WebView2.
        /// State 1 is cleaned up when the SSO callback includes sso_session in its response.</param>
        protected internal virtual async Task LogoutImpl(LogoutNotification logoutNotification, bool keepSession = false)
        {
            // Acquire semaphore. In a restart scenario (semaphore held by another call during
            // tunnel teardown), proceed without waiting to allow navigation to proceed.
            bool semaphoreAcquired = false;
            bool logoutOwned = false;
            try
            {
                semaphoreAcquired = await semaphoreSlim.WaitAsync(TeardownSemaphoreTimeout);

                // Interlocked exchange makes sure only one logout runs at a time.
                if (Interlocked.Exchange(ref logoutActive, 1) != 0)
                {
                    Log2.Warn($"[LOGOUT] Callback-to-Nav: Callback={s_callbackReceivedMs}ms, Nav={CurrentMsSinceServiceStart}ms, Delta={CurrentMsSinceServiceStart - s_callbackReceivedMs}ms");
                    Log2.Warn("Logout already in progress (another call holds the lock), skipping duplicate");
                    return;
                }
                logoutOwned = true;

                // Double-check epoch: a new login may have started while we waited for the semaphore
                if (Volatile.Read(ref loginEpoch) != s_capturedEpoch)
                {
                    Log2.Info($"Logout aborted — new login signal detected (epoch changed {s_capturedEpoch} → {Volatile.Read(ref loginEpoch)})");
                    return;
                }

                var loginProfile = loginState;
                try
                {
                    if (Utils.CurrentEnvironment != loginState.Environment)
                    {
                        var reason = $"URL has incorrect environment - expected {loginState.Environment} actual {Utils.CurrentEnvironment}";
                        Log2.Warn("Logout event identified with wrong environment. " + reason);
                        SendAnalytics(AnalyticsEvents.Logout_wrong_environment, reason);
                        throw new Exception(reason);
                    }

                    AbortCurrentOperation();
                    await ExecuteFromPipeline(CancellationToken.None);

                    Log2.Info("Executing Prologout functions");

                    SetLoginStateChanges();

                    Log2.Info("Continuing with the Logout process");

                    if (!keepSession)
                    {
                        await ClearSoftTunnelCancellationToken();
                        // High profile, soft tunnel and enforce DNS operations should be stopped before
                        // initiating the pipeline operations, else there could be a controlled exception
                        // while stopping SSO protection (like during system restart) which would disrupt the flow.
                        typeof(WindowsSsoProtectionMode).GetField("thMonitorThread", BindingFlags.Static | BindingFlags.NonPublic)
                            ?.SetValue(null, null);
                        TeardownKillSwitch.DisableForTeardown();
                        StopSplitTunnelingForTeardown(
                          nh: NorthHighwayService.Instance,
                          tenantId: TeardownDeviceContext.GetDeviceTenantId());
                        TeardownLanBlocker.ResetForTeardown(Log2);
                        var ctx = new DisconnectContext(TeardownDisconnect.UserTrigger.IsUserTriggered(), TeardownReasons.RenewableSession.ExpiryReason);
                        await TunnelHosts.TerminateTunnel(NorthHighwayService.Instance, null, null, ctx, default);
                        loginState.TenantId = null;
                    }

                    await ExecuteFromPipeline(CancellationToken.None);

                    await TunnelHosts.StopDataPlane(); // Stop only the data-plane service, no more operations are required by the service
                    //Clearing all the fields after deleting WG and PolicyEngine
                    if (!keepSession) ProtectedSessionManager.ClearSessionArea();
                    await ExecuteFromPipeline(CancellationToken.None);

                    if (!(CurrentSignOutOnIdle is null && IdleMonitorService is not null))
                        StopIdleMonitoringAsync(IdleMonitorService);

                    // Restore state0 trusted networks now that the VPN session is fully closed and the
                    // user is confirmed logged out.
                    RestoreTrustedNetworkState();

                    if (!keepSession)
                    {
                        SwitchSessionTo(ZenroraServicePipeMessageDispatcher.ServiceMode.Legacy);
                    }
                    else
                    {
                        Log2.Info("[Logout/SSO] keepSession=true: skipping WG teardown, cert cleanup, and SwitchSessionTo(Legacy) — state0 kept for SSO code exchange");
                    }

                    SetLoginStatus(LoginStatus.None);
                    // we are using the same logoutNotification as the login state values are built based on it.
                    await DestructLoginState(logoutNotification, loginProfile);

                    ClearSessionSafe();
                    // we are using the same logoutNotification as the login state values are built based on it.
                    fGG33SrlcWh6F4iklRMB(logoutNotification);
                    UnitTestsHelper.Instance.Reset();
                    await DorlaTor.Core.Ipc.Service.UninstallKeyUtilities.RemoveUninstallKeyIfPresentAsync();
                    ApplyLoggedOutState();
                }
                catch (Exception ex)
                {
                    Log2.Error(ex, "Logout failed");
                    throw;
                }
            }
            finally
            {
                if (semaphoreAcquired) semaphoreSlim.Release();
                if (logoutOwned) Interlocked.Exchange(ref logoutActive, 0);
            }
        }
#endif

        private void PersistTrustedNetworks()
        {
            var trustedWiredNetworks = ServiceSettings.Instance?.TrustedWiredNetworks;
            var trustedWebServers = ServiceSettings.Instance?.TrustedWebServers?.ToList() ?? new List<TrustedWebServer>();
            var enabled = NetworkPolicyChecks.PolicyChecks.HasActiveTrustedNetwork(
                trustedWiredNetworks,
                trustedWebServers,
                ServiceSettings.Instance?.TrustedWiredNetworksEnabled ?? false);
            Log2.Info($"Trusted networks after session teardown: {trustedWiredNetworks?.Length ?? 0} definitions and {trustedWebServers.Count} web servers persisted, enabled: {enabled}");
            sessionStore.SetEnabled(false);
            sessionStore.SetTrustedWebServers(trustedWebServers);
            sessionStore.UpdateTrustedWiredSettings(trustedWiredNetworks);
            sessionStore.SetEnabled(enabled);
            if (!enabled)
            {
                return;
            }

            Task.Run(() => RecheckTrustedNetworkAfterTeardown());
        }

        /// <summary>
        /// Resets the <see cref="loginState"/> to the logged-out state.
        /// </summary>
        private void ApplyLoggedOutState()
        {
            SetLoginStatus(LoginStatus.None);
            loginState.TenantId = SessionStore.GetCurrentUserProfile().TenantId;
            loginState.UserName = SessionStore.GetCurrentUserProfile().UserName;
            loginState.ProgressMessage = string.Empty;
            loginState.Sid = string.Empty;
            loginState.LoginType = LoginType.None;
            // DPC status should not be reset to null on logout, to give end user the opportunity to log back in.
            NotifyLoginStateChanged(loginState);
        }

#if LOGIN_REPEATED_MEMBERS // repeats HandleRenewableSessionExpiry in LoginService.SdpAndSso.cs, the copy that is built
        /// <summary>
        /// Only currently called internally when an event for renewing the SDP session has been captured by the current IPC service
        /// operations queue.<br/>
        /// Note that the naming "Renewable" is unfortunate, but stems from the name of the event that induces this logout. <br/>
        /// Also note that this is designed to be executed as a singleton - and blocks the incoming RCs for the duration
        /// of it.
        /// </summary>
        /// <param name="terminalNotification">Terminal notification that triggered the logout.</param>
        public async Task HandleRenewableSessionExpiry(LogoutNotification terminalNotification)
        {
            Log2.Info($"Scheduling logout from terminal notification: {terminalNotification.Cause} {terminalNotification.Source} {terminalNotification.Message}");
            await AuthRenewableSessionRequestController.Instance.LogoutWhenIdle();
        }
#endif
        private async Task CompleteSessionTeardownAsync() => await GetCallbackHost().SetPreLoginMode(false);

        /// <summary>
        /// Tears down the full VPN data plane for a soft logout.
        /// Same WG + data-plane teardown and trusted-network coordination as normal logout (<see cref="LogoutImpl"/>),
        /// but without switching back to legacy mode, state1 is kept till the next login.
        /// </summary>
        protected internal virtual async Task SoftTeardownForSsoReLogin()
        {
            if (logoutActive != 0) { Log2.Warn("[SoftTeardown] Logout already in progress, skipping"); return; }

            bool semaphoreAcquired = false;
            bool teardownOwned = false;
            try
            {
                semaphoreAcquired = await semaphoreSlim.WaitAsync(TeardownSemaphoreTimeout);

                if (Interlocked.Exchange(ref logoutActive, 1) != 0)
                {
                    Log2.Warn("[SoftTeardown] Another soft operation already in progress — skipping");
                    return;
                }
                teardownOwned = true;

                // Capture and check login epoch after acquiring the semaphore.
                if (Volatile.Read(ref loginEpoch) != s_capturedEpoch)
                {
                    Log2.Info($"[SoftTeardown] Logout aborted — new login signal detected (epoch changed {s_capturedEpoch} → {Volatile.Read(ref loginEpoch)})");
                    return;
                }

                Log2.Info("[SoftTeardown] Starting full VPN teardown (state1 kept for hard restore)");

                AbortCurrentOperation();

                await ExecuteFromPipeline(CancellationToken.None);

                Log2.Info("[SoftTeardown] Executing Prologout functions");
                SetLoginStateChanges();

                Log2.Info("[SoftTeardown] Continuing with the full teardown");
                // High profile, soft tunnel and enforce DNS operations should be stopped before
                // initiating the pipeline operations, else there could be a controlled exception
                // while stopping SSO protection (like during system restart) which would disrupt the flow.
                typeof(WindowsSsoProtectionMode).GetField("thMonitorThread", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.SetValue(null, null);
                TeardownKillSwitch.DisableForTeardown();
                StopSplitTunnelingForTeardown(nh: NorthHighwayService.Instance, tenantId: TeardownDeviceContext.GetDeviceTenantId());
                TeardownLanBlocker.ResetForTeardown(Log2);
                var ctx = new DisconnectContext(TeardownDisconnect.UserTrigger.IsUserTriggered(), TeardownReasons.RenewableSession.ExpiryReason);
                await TunnelHosts.TerminateTunnel(NorthHighwayService.Instance, null, null, ctx, default);
                // Capture before the login state is reset to preserve the SoftLogout signal.
                var tenantIdToRestore = loginState.TenantId;
                loginState.TenantId = null;

                await ExecuteFromPipeline(CancellationToken.None);
                await TunnelHosts.StopDataPlane(); // Stop only the data-plane service, no more operations are required by the service
                ProtectedSessionManager.ClearSessionArea();
                await ExecuteFromPipeline(CancellationToken.None);

                if (!(CurrentSignOutOnIdle is null && IdleMonitorService is not null))
                    StopIdleMonitoringAsync(IdleMonitorService);

                // Deliberately do not switch session back to legacy - remains in user mode (State 1), user stays logged

                // Re-apply the per-tenant ZTA FQDN after the full teardown wiped the WG
                // peer. Skip when the current network is already a trusted zero-trust
                // network - restoring routing AND starting the Zenrora tunnel
                // simultaneously loops the traffic and stalls both connections.
                if (SoftLogoutController.Instance.ShouldRestoreZtaDataAccess(TrustedNetworkSettings.Instance, TeardownProfileManager.GetCurrentProfile().TenantId, ztaNetworkProvider, Log2))
                {
                    await DataPlaneTunnelHosts.StartDataPlane(Log2);
                }

                // Restore state0 trusted networks now that the VPN session is fully closed.
                RestoreTrustedNetworkState();

                ClearSessionSafe();
                ApplyLoggedOutState();

                // Signal ready-to-serve only. Hard restore is driven by TrustedNetworkChanged in NetworkMonitorSupport
                // to avoid a second restore attempt for the same trusted-network event.
                TrustedLogoutFlowGate.CompleteSoftTeardown(tenantIdToRestore);

                Log2.Info("[SoftTeardown] Full VPN teardown complete. State1 kept for hard restore.");
            }
            catch (Exception ex)
            {
                Log2.Error(ex, "[SoftTeardown] Failed during soft teardown");
                TrustedLogoutFlowGate.ClearPendingRestore();
                throw;
            }
            finally
            {
                if (semaphoreAcquired) semaphoreSlim.Release();
                if (teardownOwned) Interlocked.Exchange(ref logoutActive, 0);
            }
        }

        /// <summary>
        /// Ends the user session: the session-aware services are told which session ends (one that
        /// fails is logged, the others are still told), the session is cleared, and only then the
        /// SDP channel is closed and the DPC bundle disabled.
        /// </summary>
        private void ClearSessionSafe()
        {
            var context = new SessionTerminationContext { userSession = CertificateManager.CurrentUserSession };
            InvokeAllSessionAware(context.NotifySessionEndedOnSignOut);
            CertificateManager.CurrentUserSession = null;
            Channel.TriggerClose();
            GetSessionRegistry().Disable();
        }

        private void InvokeAllSessionAware(Action<ISessionListener> action)
        {
            foreach (var listener in items)
            {
                try
                {
                    action(listener);
                }
                catch (Exception e)
                {
                    Log2.Error(e, "Unexpected exception in one of userSessionAware actions");
                }
            }
        }

        private Task InvokeAllSessionAwareAsync(Func<ISessionListener, Task> action)
        {
            var tasks = new List<Task>();
            foreach (var listener in items)
            {
                try
                {
                    tasks.Add(action(listener));
                }
                catch (Exception e)
                {
                    Log2.Error(e, "Unexpected exception in one of userSessionAware actions");
                }
            }

            return Task.WhenAll(tasks);
        }

        private LoginCallResult MapLoginException(Exception exception)
        {
            Log2.Error(exception, "Login failed.");
            ILoginError error;
            if (exception is SdpChannelEventException channelEventException)
            {
                error = SdpSignoutConditions.CausesSignOut(channelEventException.EventMessage, out SdpSignoutConditionNotification signoutNotification)
                    ? signoutNotification
                    : NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginFailed, NotificationMessageKeys.GeneralLoginError);
            }
            else if (exception is SdpChannelCertRegException)
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginFailed, NotificationMessageKeys.CertificateRegistrationFailed);
            }
            else if (exception is SdpChannelServerCertificateException)
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.ServerCertificateError, NotificationMessageKeys.ServerCertificateInvalid);
            }
            else if (exception is HttpClientException)
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginFailed, NotificationMessageKeys.GeneralLoginError);
            }
            else if (exception is IntegrityCheckException)
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.IntegrityCheckError, NotificationMessageKeys.IntegrityCheckFailed);
            }
            else if (exception is DpcException dpcException)
            {
                error = NotificationResourceHelper.CreateDpcError(NotificationTitleKeys.DeviceComplianceError, dpcException.GetDetail());
            }
            else
            {
                error = NotificationResourceHelper.CreateLoginError(NotificationTitleKeys.LoginFailed, NotificationMessageKeys.GeneralLoginError);
            }

            return CreateFailedLoginResult(error);
        }

        private Task ApplyPreLoginConfig(UserProfile userProfile, Session sdpSession, string windowsSid)
        {
            CertificateManager.UserSid = globalConfig.Sid = userConfigManager.Sid = windowsSid;
            if (globalConfig.GlobalConfig is not null)
            {
                globalConfig.OnGlobalConfigReceived(globalConfig.GlobalConfig);
                globalConfig.SaveUninstallKeyConfig(windowsSid);
                Log2.Trace("[PreLogin] Notifying subscribers of GlobalConfig from session0");
            }

            GetUiCallbackClient()?.OnSwgEnabledChanged(new SwgStateAndError
            {
                Enabled = CertificateManager.IsSwgEnabled,
                IsError = false
            });
            PersistSessionAndProfile(userProfile, sdpSession, windowsSid);
            return Task.CompletedTask;
        }

        private void PersistSessionAndProfile(UserProfile userProfile, Session sdpSession, string windowsSid)
        {
            SessionStore.SetCurrentUserProfile(userProfile);
            SessionStore.GetCurrentUserProfile().ProtectedSdpSession = StringProtection.Protect(sdpSession.ToString());
            SessionStore.GetCurrentUserProfile().QuickLoginEnabled = true;
            SessionStore.SaveSettings2(true, false);
            configurationManager.KeyValueStorage.setValue(CMKeyValueDomain.User, "protected_sdp_session", SessionStore.GetCurrentUserProfile().ProtectedSdpSession);
            configurationManager.KeyValueStorage.setValue(CMKeyValueDomain.User, "quick_login_enabled", SessionStore.GetCurrentUserProfile().QuickLoginEnabled.ToString());
            Log2.Info("User profile applied with session persistence enabled: " + userProfile.UserID);
            if (userConfigManager.UserConfig is not null)
            {
                userConfigManager.SaveConfig(windowsSid, userConfigManager.UserConfig);
                Log2.Trace("[PreLogin] UserConfig copied from Session0 to Windows user directory");
            }
        }
    }
}
