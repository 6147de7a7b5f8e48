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
using SessionEvents2;
using SettingsStorage;
using NetworkPolicyChecks;
using Errors;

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
            SetLoginStatus(LoginStatus.Connected);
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
                if (OrZ4uO1cYSiqhvCBXCg6() != ZenroraServicePipeMessageDispatcher.ServiceMode.User) return;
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

            if (((ConfigManagerBase)userConfigManager).LoadConfig(userSid.Value)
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

#if LOGIN_UNREACHED_FRAGMENTS // nothing calls it, and the names it calls stand nowhere (README: files left out)
        private async Task CompleteSessionTeardownAsync() => await FWcsFUlebTwwzSKnWPqK().JSxy6vlbvZ1(false);
#endif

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
            CertificateManager.UserSid = ((ConfigManagerBase)globalConfig).Sid = ((ConfigManagerBase)userConfigManager).Sid = windowsSid;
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
                ((ConfigManagerBase)userConfigManager).SaveConfig(windowsSid, (ConfigBase)userConfigManager.UserConfig);
                Log2.Trace("[PreLogin] UserConfig copied from Session0 to Windows user directory");
            }
        }
    }
}
