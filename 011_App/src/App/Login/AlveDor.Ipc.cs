/*
 * Performs automatic sign-in for the Windows user identified by a SID, serialised by a login lock
 * and tied to a per-call cancellation source. If the UI notifier holds a saved pre-login session,
 * the configuration manager is first re-keyed to the caller's SID, the saved identity and
 * configurations are carried over, and the session is applied. Success there returns at once;
 * cancellation and DPC failures also return, while any other failure drops into the normal path.
 * The normal path refreshes configuration and publishes the global config, handles an existing
 * login, and loads the profile. It then tries to restore a cached session, and without one it
 * either asks for silent SSO or configures the tenant from file, possibly reassigning the device
 * to the caller.
 */
using DorlaTor.Core;
using DorlaTor.Core.CMServices;
using DorlaTor.Core.ConfigurationCM;
using DorlaTor.Core.CrossFramework.EqualityComparer;
using DorlaTor.Core.EnrichmentNS;
using DorlaTor.Core.Ichi;
using DorlaTor.Core.IdentityCM;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Model.Profile;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.KeyValueCM;
using DorlaTor.Core.NRPT;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SSO;
using DorlaTor.Core.StateMachine;
using DorlaTor.Core.Trigger;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WFPBypassRouteProvider;
using DorlaTor.Core.WLANAuthManager;
using DorlaTor.Core.WMI;
using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Zenrora.Yarkon.Proto.Agent.V1;
using Zenrora.Yarkon.Proto;
using Zenrora.CrossSolution;
using Zenrora.CrossSolution.Enrichment;
using ConfigManagerApi;
using ConfigManagerApi.Constants;
using ServiceIpIdentityModel.Model;
using Errors;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace App.Login
{
    public partial class LoginService
    {
        /// <summary>
        /// Exceptions thrown inside the main try block are turned into a failed or mapped
        /// LoginCallResult. Exceptions thrown earlier, such as from configuration refresh or
        /// profile loading, propagate to the caller after the finally block releases the lock.
        /// </summary>
        public async Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier clientProcSid, string userPrincipalName, bool skipSso = false)
        {
            // Starts as null so the finally block can always pass it to
            // ReleaseLoginCancellationSource, even when waiting for the lock throws before a
            // source is created.
            CancellationTokenSource cancellationSource = null;
            try
            {
                // The same label is passed to Release in the finally block, so every exit after
                // this point frees the lock.
                await loginLock.WaitAsync("AutoLoginWithSid");
                cancellationSource = CreateLoginCancellationSource();

                // The check runs after the lock is taken, so this early return still goes through
                // the finally block and releases the lock and the cancellation source.
                if (clientProcSid == null)
                {
                    Log2.Error($"AutoLoginWithSid called with null clientProcSid");
                    return CreateFailedLoginResult(null);
                }

                // Restore path for a session saved before this user's login; its outcome either
                // ends the call or falls through to the normal login below.
                if (uiNotifier.HasRestorableState())
                {
                    var preLoginBackend = uiNotifier.LoadState();
                    Log2.Info($"[PreLogin] Detected active pre-login session, restoring for user {clientProcSid.Value}");
                    Log2.Trace($"[PreLogin] Pre-login backend UserId: {preLoginBackend.UserId}, TenantId: {preLoginBackend.GetProfile()?.TenantId}");

                    try
                    {
                        try
                        {
                            Log2.Trace("[PreLogin] Getting all configuration manager data before reinitialization");
                            // Tenant, user and all configurations are read before the User and
                            // Device domains are cleared and the manager is refreshed. This lets
                            // them be written back under the new SID afterwards.
                            string preLoginTenantId = configurationManager.Identity.getTenantId();
                            string preLoginUserId = configurationManager.Identity.getUserId();
                            var allPreLoginConfigs = configurationManager.GetAllConfigurations();

                            Log2.Info("[PreLogin] Clearing previous (session-0) identity domains before re-key");
                            configurationManager.KeyValueStorage.clearDomain(CMKeyValueDomain.User);
                            configurationManager.KeyValueStorage.clearDomain(CMKeyValueDomain.Device);

                            string currentInstallationId = CertificateManager.InstallationId;

                            Log2.Info($"[PreLogin] Refreshing config manager - plap restore - changing user to {clientProcSid.Value}");
                            // Re-keys the configuration manager to the caller's SID while keeping
                            // the current installation id.
                            configurationManager.Refresh(currentInstallationId, clientProcSid.Value);

                            Log2.Info($"phase[1/3 of identity] - plap restore - setting environment: {ConfigurationManager.CurrentEnvironment}");
                            // Identity is rebuilt in three steps in this order: environment,
                            // tenant, then user. The configuration snapshot is applied only after
                            // that.
                            configurationManager.Identity.setEnvironment(ConfigurationManager.CurrentEnvironment);

                            Log2.Info($"phase[2/3 of identity] - plap restore - setting tenant id: {preLoginTenantId}");
                            configurationManager.Identity.setTenantId(preLoginTenantId);

                            Log2.Info($"phase[3/3 of identity] - plap restore - setting user id: {preLoginUserId}");
                            configurationManager.Identity.setUserId(preLoginUserId);

                            Log2.Trace("[PreLogin] Updating all configuration manager data after reinitialization");
                            configurationManager.UpdateAllConfigurations(allPreLoginConfigs);

                            // Any OperationCanceledException or DpcException from here on is
                            // caught below, so the restore never reaches the normal login path in
                            // those cases.
                            await ApplyPreLoginSessionStateAsync(preLoginBackend, clientProcSid.Value, cancellation.Token);

                            try
                            {
                                // If the current identity has no user SID, Path.Combine receives
                                // null and throws. That is caught below and only logged as a
                                // warning, so the restore still completes.
                                var currentIdentity = WindowsIdentity.GetCurrent()?.User?.Value;

                                var cmWorkingDir = Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), currentIdentity);
                                keyStore.EnsureFolder(cmWorkingDir);
                            }
                            catch (Exception ex)
                            {
                                Log2.Warn($"[PreLogin] Failed to delete old config manager working directory: {ex.Message}");
                            }

                            Log2.Info("[PreLogin] Session restoration completed successfully");

                            Log2.Trace("[PreLogin] Clearing PreLogin mode");
                            // The finally block clears PreLogin mode again, so the mode is cleared
                            // on every exit from the restore, including this successful one.
                            await GetCallbackHost().SetPreLoginMode(false);

                            // NewSdpChannelOpened is false because the restore reuses the saved
                            // backend instead of opening a channel.
                            return new LoginCallResult
                            {
                                LoginSucceeded = true,
                                NewSdpChannelOpened = false,
                                IsPreLoginRestore = true
                            };
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled restore resets the login state and fails without trying
                            // the normal login.
                            Log2.Warn("[PreLogin] Session restoration cancelled by user (during user switch)");
                            ResetLoginState();
                            return CreateFailedLoginResult(null);
                        }
                        catch (DpcException dpcEx)
                        {
                            // A DPC failure is mapped to its own result instead of falling back to
                            // the normal login.
                            Log2.Error(dpcEx, "[PreLogin] DPC check failed during PLAP restore");
                            ResetLoginState();
                            return MapLoginException(dpcEx);
                        }
                        catch (Exception ex)
                        {
                            // No return here, so after the finally block runs, execution continues
                            // into the normal login with a reset login state.
                            Log2.Error(ex, "[PreLogin] Failed to restore pre-login session, falling back to normal login");
                            ResetLoginState();
                        }
                    }
                    finally
                    {
                        try
                        {
                            Log2.Trace("[PreLogin] Clearing PreLogin mode in finally block");
                            await GetCallbackHost().SetPreLoginMode(false);
                        }
                        catch (Exception ex)
                        {
                            Log2.Error(ex, "[PreLogin] Failed to clear PreLogin mode");
                        }
                        // The saved state is cleared whatever the outcome, so a failed restore is
                        // not tried again on the next call.
                        uiNotifier.ClearState();
                    }
                }

                // Normal path: the configuration is refreshed for this SID, and the SID is then
                // set on both the user and global configuration before the global config is read.
                RefreshConfigBeforeLogin(clientProcSid);
                userConfigManager.Sid = clientProcSid.Value;
                this.globalConfig.Sid = clientProcSid.Value;
                var globalConfig = this.globalConfig.GlobalConfig;

                // Without a global config, the Web API endpoint, the check interval and the policy
                // session timeout keep their current values.
                if (globalConfig != null)
                {
                    WebApi.AgentConfigEndpointUrl = globalConfig.AgentConfigEndpointUrl;
                    WebApi.AgentConfigCheckInterval = globalConfig.AgentConfigCheckInterval;
                    policyProvider.SetSessionTimeout(globalConfig.AgentConfigCheckInterval);
                }

                // Global config support links are pushed to the UI only when no app config with a
                // live chat URL has arrived yet. If there is no UI callback client, the push is
                // skipped.
                if (globalConfig != null && WebApi.AppConfig?.LiveChatUrl == null)
                {
                    GetUiCallbackClient()?.OnAppConfigReceived(new SdpAppConfig
                    {
                        LiveChatUrl = globalConfig.LiveChatUrl,
                        HideLiveChatUrl = globalConfig.HideLiveChatUrl,
                        KnowledgeBaseUrl = globalConfig.KnowledgeBaseUrl,
                        HideKnowledgeBase = globalConfig.HideKnowledgeBase,
                        SupportPhones = globalConfig.SupportPhones,
                        HideSupportPhones = globalConfig.HideSupportPhones
                    });
                }

                if (loginState.Status == LoginStatus.LoggedIn)
                {
                    // The SID comparison ignores case. The same user being logged in already just
                    // relaunches, with ConnectOnLaunch defaulting to false when the profile or its
                    // value is missing.
                    if (string.Equals(loginState.Sid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        Log2.Info("Launch from AutoLoginWithSid");
                        await GetCallbackHost().Launch(SessionStore.GetCurrentUserProfile()?.ConnectOnLaunch?.Value ?? false);
                        loginState.LoginType = LoginType.AutoLogin;
                        return new LoginCallResult() { LoginSucceeded = true, NewSdpChannelOpened = false };
                    }
                    Log2.Error("Login called with other user still logged in. Forcing complete sign out...");
                    // A different user still being logged in is fully logged out, and the login
                    // then continues for the caller.
                    await LogoutImpl(NotificationResourceHelper.CreateLogoutNotification(), false);
                }

                // A null profile ends the call with a failed result before any offline services
                // start.
                var profile = CreateUserSessionAndLoadProfile(clientProcSid);
                if (profile == null)
                {
                    return CreateFailedLoginResult(null);
                }

                await tokenProvider.StartOfflineServicesAsync();
                idleEventSource.SetEnabled(userConfigManager.UserConfig.IsWifiSecurityEnabled);

                // These stay null and NotAttempted unless the cached-session restore below runs.
                Session oauthSession = null;
                var tokenStatus = SdpResolution.NotAttempted;
                // [Silent SSO] A cached session invalidated by the renewable-session expiry skips the
                // restore so the silent SSO re-login runs. The flag is reset first.
                bool expiryRecoveryNeeded = isShuttingDown;
                if (expiryRecoveryNeeded)
                {
                    isShuttingDown = false;
                    Log2.Info("[SilentSSO] Cached session was invalidated by the renewable-session expiry; skipping restore so the silent SSO re-login runs.");
                }
                try
                {
                    // Fail closed if the environment was never resolved.
                    bool environmentNotLoaded = ConfigurationManager.CurrentEnvironment == null;
                    if (environmentNotLoaded)
                    {
                        Log2.Error("Environment not loaded; skipping auto-login rather than retrying against a placeholder host.");
                        return CreateFailedLoginResult(null);
                    }

                    // The cached session is restored only when every condition holds: no expiry
                    // recovery, auto sign-in not cancelled, and a profile with an SDP session, a
                    // tenant id and quick login enabled.
                    if (!expiryRecoveryNeeded && !environmentNotLoaded && !CertificateManager.CancelAutoSignIn && SessionStore.GetCurrentUserProfile().SdpSession != null &&
                        SessionStore.GetCurrentUserProfile().TenantId != null && SessionStore.GetCurrentUserProfile().QuickLoginEnabled)
                    {
                        var webApiClientForSmb = WebApi.NewSmbWebApiClient(eventReportingSvc);
                        // Tokens stay locked while the session is restored and the certificate
                        // manager is configured. The finally block unlocks them even if the
                        // restore throws.
                        CertificateManager.LockTokensForUpdate();

                        try
                        {
                            (Session Session, SdpResolution Resolution) result =
                                await RestoreSmbSessionAsync(SessionStore.GetCurrentUserProfile().SdpSession, webApiClientForSmb,
                                    cancellation.Token);

                            oauthSession = result.Session;
                            tokenStatus = result.Resolution;

                            CertificateManager.Configure(SessionStore.GetCurrentUserProfile().TenantId, oauthSession);
                            profileWatcher.GetSessionState(oauthSession);
                        }
                        finally
                        {
                            CertificateManager.UnlockTokensForUpdate();
                        }
                        string cachedTenantId = SessionStore.GetCurrentUserProfile().TenantId;
                        // The tenant id from the encrypted file is compared with the cached one. A
                        // different, non-empty value is logged as a tenant switch and marks the
                        // channel active.
                        string liveTenantId = pollingScheduler.GetTenantIdFromEncryptedFile();

                        if (!string.IsNullOrEmpty(liveTenantId) && liveTenantId != cachedTenantId)
                        {
                            Log2.Warn($"Tenant switch detected: {cachedTenantId} -> {liveTenantId}");
                            ConnectionWaiter.SetChannelActive(true);
                            Log2.Info("SDPV2EventsProcessing enabled due to tenant switch.");
                        }

                        // A discarded session ends the call here only when there is no tenant
                        // switch. With a different live tenant, execution continues to the check
                        // below.
                        if (tokenStatus == SdpResolution.Discard)
                        {
                            if (string.IsNullOrEmpty(liveTenantId) || liveTenantId == cachedTenantId)
                            {
                                ResetLoginState();

                                // CanAutoSignIn with skipSso decides between asking the user to
                                // sign in again and asking for a silent SSO re-login.
                                if (!CanAutoSignIn(skipSso))
                                {
                                    Log2.Info("AutoLogin: cached session refresh failed; user must sign in again.");
                                    return CreateFailedLoginResult(NotificationResourceHelper.CreateLoginError(message: NotificationMessageKeys.PLEASE_LOGIN_AGAIN));
                                }

                                Log2.Info("[SilentSSO] Cached session not restorable; requesting silent SSO re-login.");
                                return CreateSsoRequiredResult();
                            }
                        }
                    }

                    // Reached when no session was restored or the profile has no tenant id. Every
                    // branch in this block returns a failed or SSO-required result.
                    if (oauthSession == null || SessionStore.GetCurrentUserProfile().TenantId == null)
                    {
                        // Silent SSO is preferred over configuring the tenant from file whenever
                        // auto sign-in is allowed.
                        if (CanAutoSignIn(skipSso))
                        {
                            Log2.Info("[SilentSSO] No restorable session; requesting silent SSO before switch-user.");
                            return CreateSsoRequiredResult();
                        }

                        bool bitlockerSupportStatus = await pollingScheduler.ConfigureTenantFromFileAsync(clientProcSid.Value, cancellation.Token, userPrincipalName);
                        Log2.Trace($"processed result: {bitlockerSupportStatus}");

                        // A true result configures the connection waiter for the certificate
                        // manager's tenant, opens the channel and records the caller as the
                        // session user.
                        if (bitlockerSupportStatus)
                        {
                            await ConnectionWaiter.Configure(CertificateManager.TenantId);
                            ConnectionWaiter.OpenChannel();
                            CertificateManager.SetSessionUserSid(clientProcSid.Value);
                        }
                        else if (string.Equals(CertificateManager.SessionUserSid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            Log2.Trace($"User is the same ({clientProcSid.Value}), skipping reassign api call.");
                        }
                        else
                        {
                            // The certificate manager's configuration is cleared, and the tenant
                            // for the certificate check is then taken from OriginalTenantId. An
                            // empty value fails the login.
                            CertificateManager.Configure(null, null);
                            string tenantIdToUse = CertificateManager.OriginalTenantId;

                            if (string.IsNullOrEmpty(tenantIdToUse))
                            {
                                Log2.Warn("No tenant available for certificates check");
                                return CreateFailedLoginResult(null);
                            }

                            var certCheckResult = CertificateManager.CheckAndLoadCertificates(tenantIdToUse);
                            Log2.Trace($"CheckAndLoadCertificates result: {certCheckResult} for tenantId: {tenantIdToUse}");

                            // Only an Updated result leads to a switch-user decision. Any other
                            // result falls through to the failed result at the end of this block.
                            if (certCheckResult == CertificateUpdateResult.Updated)
                            {
                                string recordedOwnerSid = CertificateManager.SessionUserSid;
                                bool callerHasUpn = !string.IsNullOrWhiteSpace(userPrincipalName);
                                Log2.Trace($"IsSwitchUserEnabled value: {IsSwitchUserEnabled}");

                                // The decision is based on the recorded owner SID, the caller's
                                // SID, whether a user principal name was given and whether
                                // switch-user is enabled.
                                LoginDecision decision = EvaluateLoginDecision(
                                    recordedOwnerSid, clientProcSid.Value, callerHasUpn, IsSwitchUserEnabled);

                                if (decision == LoginDecision.SameUser)
                                {
                                    Log2.Trace($"User is the same ({clientProcSid.Value}) after refresh, skipping switch-user.");
                                }
                                else if (decision == LoginDecision.SwitchRejected)
                                {
                                    // A rejected switch returns whatever HandleUserSwitchDisabled
                                    // produces for the recorded owner and the caller.
                                    return HandleUserSwitchDisabled(recordedOwnerSid, clientProcSid.Value);
                                }
                                else if (decision == LoginDecision.Proceed)
                                {
                                    Log2.Info(
                                        $"Re-associating device with current user from '{recordedOwnerSid}' " +
                                        $"to {clientProcSid.Value}.");

                                    // Only a connected or connecting channel is told to close. The
                                    // wait that follows runs in either case and can end early only
                                    // through the cancellation token.
                                    if (Channel.State == SdpChannelState.Connected
                                        || Channel.State == SdpChannelState.Connecting)
                                    {
                                        Channel.TriggerClose();
                                    }
                                    Channel.WaitForCloseIndefinitely(cancellation.Token);

                                    try
                                    {
                                        Log2.Trace("Disconnecting from SDP V2 during auto login");
                                        await DisconnectSdpV2Async(cancellation.Token);
                                        Log2.Trace("Disconnect call to SDP V2 manager completed, waiting for Disconnected event...");
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // Cancellation is rethrown so the outer handler resets the
                                        // login state. Other disconnect errors are only logged,
                                        // and the reassignment still goes ahead.
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log2.Error(ex, "Error while disconnecting from SDP V2 during auto login");
                                    }

                                    var switchUserClient = WebApi.NewSmbWebApiClient(eventReportingSvc);
                                    // The device is assigned to the caller before the connection
                                    // waiter is configured for the same tenant and the channel is
                                    // opened.
                                    await AssignUserToDeviceWithRetryAsync(clientProcSid.Value, userPrincipalName, tenantIdToUse, switchUserClient);
                                    await ConnectionWaiter.Configure(tenantIdToUse);
                                    ConnectionWaiter.OpenChannel();
                                }
                                else
                                {
                                    // No action is taken; the login result stays failed until the
                                    // user signs in interactively.
                                    Log2.Info($"No recorded owner and switch-user disabled or no user principal name; awaiting interactive sign-in for {clientProcSid.Value}.");
                                }
                            }
                        }

                        // Returned even after a successful reassignment or channel open, so this
                        // path never reports the caller as signed in.
                        return CreateFailedLoginResult(null);
                    }
                    else
                    {
                        // A restored session with a tenant id completes the login using the
                        // profile's tenant and user name. The caller is then recorded as an
                        // auto-login session user.
                        await AfterLogin(profile, oauthSession, SessionStore.GetCurrentUserProfile().TenantId, SessionStore.GetCurrentUserProfile().UserName);
                        loginState.LoginType = LoginType.AutoLogin;
                        CertificateManager.SetSessionUserSid(clientProcSid.Value);
                        return CreateSuccessLoginResult();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation anywhere in the main block, including while waiting for the
                    // channel to close, clears the login type and resets the state.
                    Log2.Info("AutoLogin cancelled.");
                    loginState.LoginType = LoginType.NotDefined;
                    ResetLoginState();
                    return CreateFailedLoginResult(null);
                }
                catch (DpcException dpcEx)
                {
                    loginState.LoginType = LoginType.NotDefined;
                    Log2.Error($"DPC Check Failed, Login Cancelled Exception:{dpcEx.Message}");
                    ResetLoginState();
                    return MapLoginException(dpcEx);
                }
                catch (Exception ex)
                {
                    loginState.LoginType = LoginType.NotDefined;
                    // Unlike the two handlers above, this one does not reset the login state; it
                    // only clears the login type and maps the exception.
                    return MapLoginException(ex);
                }
            }
            finally
            {
                // Runs on every exit, including the exceptions that propagate from before the main
                // try block, so the lock and cancellation source are always released.
                loginLock.Release("AutoLoginWithSid");
                ReleaseLoginCancellationSource(cancellationSource);
            }
        }
    }
}
