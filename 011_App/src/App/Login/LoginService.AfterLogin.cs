/*
 * Completes a sign-in after the caller has obtained a user session and tenant. AfterLogin prepares
 * the current user profile, certificates and channel, waits for the device security check, saves
 * the protected session for quick login, publishes the new login state, and starts session-aware
 * callbacks, idle monitoring and trusted-network checks. Its finally block marks the attempt
 * Failed unless the status already reads Logged, and the exception still reaches the caller. Small
 * helpers build LoginCallResult values for the failure, success and SSO-required outcomes, and
 * gate or reopen auto sign-in through CertificateManager.CancelAutoSignIn. Dispose detaches the
 * idle and profile handlers and releases the login lock.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using ConfigManagerApi.Constants;
using DorlaTor.Core;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Security;
using DorlaTor.Service;
using SdpSessionManagement;
using SessionRecovery;
using SettingsStorage;
using UserSessions;

namespace App.Login
{
    public partial class LoginService : SdpChannelServiceBase, ILoginSvc, IUserSessionManager
    {
        /// <summary>
        /// Detaches the idle and profile-saved callbacks so they stop firing into this instance,
        /// releases loginLock tagged "Dispose", then disposes cancellation; an exception in any
        /// step is logged and not rethrown, and the steps after it are skipped.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (idleMonitor != null)
                    idleMonitor.RemovePowerListener(OnIdleStateChanged);

                if (SessionStore != null)
                    SessionStore.RemoveProfileSavedHandler(OnProfileChanged);

                loginLock?.Release("Dispose");
                cancellation?.Dispose();
            }
            catch (Exception e)
            {
                Log2.Error(e, "Error during LoginSvc disposal");
            }
        }

        /// <summary>
        /// Builds a failed login result carrying the given error.
        /// </summary>
        private LoginCallResult CreateFailedLoginResult(ILoginError loginError = null)
        {
            return new LoginCallResult
            {
                LoginSucceeded = false,
                Error = loginError
            };
        }

        /// <summary>
        /// Unlike the failure result, this one also sets NewSdpChannelOpened.
        /// </summary>
        private LoginCallResult CreateSuccessLoginResult()
        {
            return new LoginCallResult { LoginSucceeded = true, NewSdpChannelOpened = true };
        }

        /// <summary>
        /// Gate for the boot auto-sign-in flow.
        /// </summary>
        private bool CanAutoSignIn(bool fromLogout)
        {
            // Auto sign-in is skipped after a logout or a cancellation, and when silent SSO is not
            // configured.
            return !fromLogout &&
                   !CertificateManager.CancelAutoSignIn &&
                   ssoProvider.IsAvailable();
        }

        /// <summary>
        /// Reopens the sign-in gate when a fresh Windows logon session begins:
        /// CancelAutoSignIn is cleared on SessionLogon.
        /// </summary>
        public void OnWindowsSessionChanged(SessionChangeReason reason)
        {
            // Nothing changes for any other reason, or when the gate is already open, and nothing
            // is logged in those cases.
            if (reason != SessionChangeReason.SessionLogon || !CertificateManager.CancelAutoSignIn)
                return;

            Log2.Info("New Windows logon session: reopening the auto-sign-in gate.");
            CertificateManager.CancelAutoSignIn = false;
        }

        /// <summary>
        /// Result to return when an SSO sign-in is required.
        /// </summary>
        private LoginCallResult CreateSsoRequiredResult()
        {
            // SsoClientId is filled from ssoProvider's connection label so the caller knows which
            // SSO connection to use.
            return new LoginCallResult
            {
                LoginSucceeded = false,
                RequiresSsoLogin = true,
                SsoClientId = ssoProvider.GetConnectionLabel()
            };
        }

        /// <summary>
        /// Reloads idle-monitoring settings.<br/>Used for settings update.
        /// </summary>
        private async Task RestartIdleMonitoringAsync()
        {
            // Stopping before starting makes the monitor re-read its settings; if StartAsync
            // throws after StopAsync succeeded, the error is only logged and the monitor stays
            // stopped.
            try
            {
                // Restart the idle monitoring service with the new settings
                await idleMonitor.StopAsync();
                await idleMonitor.StartAsync();

                Log2.Info("Idle monitoring service restarted with new settings");
            }
            catch (Exception ex)
            {
                Log2.Error(ex, "Failed to restart idle monitoring service with new settings");
            }
        }

        private void RecheckTrustedNetworkAfterTeardown()
        {
            // A failed recheck is logged and swallowed so teardown can go on.
            try
            {
                sessionStore.RecheckNetworkEnvironment();
            }
            catch (Exception ex)
            {
                Log2.Error(ex, "Trusted network recheck after session teardown failed");
            }
        }

        /// <summary>
        /// The cleanCertificates flag clears the tenant certificates before they are checked and
        /// generated, so CheckAndGenerateCertificates starts from none.
        /// </summary>
        private async Task AfterLogin(SettingsStore userSession, DorlaTor.Core.Sdp.Session currentSession, string tenantId, string userName, bool cleanCertificates = false)
        {
            try
            {
                // Runs before TenantId and UserName are set, and each later GetCurrentUserProfile
                // call fetches the profile again, so the writes go to whatever profile is current
                // after any reset.
                SessionStore.EnforceTenantContinuityAndReset(tenantId);
                SessionStore.GetCurrentUserProfile().TenantId = tenantId;
                SessionStore.GetCurrentUserProfile().UserName = userName;

                //Generate integrity check files.
                ReportConnecting(ProgressMessageKeys.IntegrityFile);
                // An integrity failure only writes warnings; sign-in continues.
                if (!(FileIntegrityValidation.ValidateFiles(out var err)))
                {
                    Log2.Warn("File integrity check failed, inconsistencies found:");
                    Log2.Warn(err);
                }

                ReportConnecting(ProgressMessageKeys.GettingTunnelDetails);
                // With no sessionManager, FireflyVersion becomes null and the trace shows "null".
                CertificateManager.FireflyVersion = sessionManager?.GetFireflyVersion();
                Log2.Trace("Firefly version: " + (CertificateManager.FireflyVersion ?? "null"));
                Channel.Configure(CertificateManager, tenantId);
                await ConnectionWaiter.Configure(tenantId);
                if (cleanCertificates)
                {
                    Log2.Trace("Clean certificates");
                    CertificateManager.ClearTenantCerts();
                }

                // If cancellation has been signalled, the resulting exception goes to the finally
                // block, which marks the login Failed.
                await CheckAndGenerateCertificates(tenantId, cancellation.Token);
                ReportConnecting(ProgressMessageKeys.ConfigureFirewallStart);
                // The channel is opened and then handed to recovery to reopen, and only then does
                // the device security check run.
                await OpenChannelAsync(default);
                await SessionRecovery.SdpChannelRecovery.ReopenChannelAsync(Channel);
                await WaitForDeviceSecurityCheckAsync(cancellation.Token);
                // The session is stored only in protected form, and quick login is enabled in the
                // same save.
                SessionStore.GetCurrentUserProfile().ProtectedSdpSession = StringProtection.Protect(CertificateManager.SdpSession.ToString());
                SessionStore.GetCurrentUserProfile().QuickLoginEnabled = true;
                SessionStore.SaveSettings2(true, false);

                //Save session into registry while quick login is enabled
                configurationManager.KeyValueStorage.setValue(CMKeyValueDomain.User, "protected_sdp_session", SessionStore.GetCurrentUserProfile().ProtectedSdpSession);
                configurationManager.KeyValueStorage.setValue(CMKeyValueDomain.User, "quick_login_enabled", SessionStore.GetCurrentUserProfile().QuickLoginEnabled.ToString());

                tokenStore?.ReportLoginSnapshot();
                CertificateManager.CurrentUserSession = userSession;

                try
                {
                    // Deleting the static workspace only happens when it differs from the tenant
                    // just signed in; a failure is logged and sign-in goes on.
                    if (DorlaTorProcess.GetStaticWorkspace() != SessionStore.GetCurrentUserProfile().TenantId)
                        DorlaTorProcess.DeleteStaticWorkspace();
                }
                catch (Exception e)
                {
                    Log2.Error($"Delete static workspace failed. Exception:{e.Message}");
                }

                Log2.Info(
                    "Login succeded. Current user sid: {0}, Ip:{1}, Country Code: {2}, Region: {3}", userSession.Sid, "Unknown",
                    CertificateManager.CountryCode, CertificateManager.TimeZone);

                Log2.Info(Zenrora.CrossSolution.Logging.LogIdentity.Login() + "Login Finished successfully");

                // Once this status reads Logged, the finally block skips its failure branch, so
                // later errors no longer mark the attempt Failed.
                SetLoginStatus(LoginStatus.Logged);

                loginState.TenantId = SessionStore.GetCurrentUserProfile().TenantId;
                loginState.UserName = SessionStore.GetCurrentUserProfile().UserName;
                // The progress message is cleared so listeners see no leftover connecting text.
                loginState.ProgressMessage = string.Empty;
                loginState.Sid = userSession.Sid;
                NotifyLoginStateChanged(loginState);

                try
                {
                    // Example: AutoWifiSecurity true and AlwaysOnEnabled false enables the idle
                    // event source; AlwaysOnEnabled true disables it. If reading either value
                    // throws, the catch disables it as well.
                    var alwaysOnEnabled = SessionStore.GetCurrentUserProfile().AlwaysOnEnabled.Value;
                    idleEventSource.SetEnabled(SessionStore.GetCurrentUserProfile().AutoWifiSecurity.Value && !alwaysOnEnabled);
                }
                catch (Exception e)
                {
                    idleEventSource.SetEnabled(false);
                    Log2.Error(e, "Error setting wifi service state after login");
                }

                // Neither callback batch is awaited here, so both run alongside the steps below.
                var onSessionStartingTask = InvokeAllSessionAwareAsync(a => a.OnSessionStarting(userSession));

                var onSessionStartedTask = InvokeAllSessionAwareAsync(a => a.OnSessionStarted(userSession));

                // Start idle monitoring service with settings from service client
                // When Troubleshooting is enabled, IdleMonitoring uses registry values
                // This allows QA to control IdleTimeout even after login has succeeded
                try
                {
                    if (Troubleshooting.IsEnabled())
                    {
                        idleMonitor.SetRunning(Troubleshooting.IdleMonitoringEnabled());
                        idleMonitor.SetExitCode(Troubleshooting.IdleTimeoutMinutes());
                    }
                    else
                    {
                        idleMonitor.SetRunning(SessionStore.GetCurrentUserProfile().SignOutOnIdle.SignOutOnIdleEnabled);
                        idleMonitor.SetExitCode(SessionStore.GetCurrentUserProfile().SignOutOnIdle.IdleTimeoutMinutes);
                    }

                    // The running flag and the value given to SetExitCode are set before
                    // StartAsync so it starts with them; any failure is logged and sign-in still
                    // completes.
                    await idleMonitor.StartAsync();
                    Log2.Info($"Idle monitoring service started successfully: " +
                              $"IsEnabled={idleMonitor.IsRunning()}, " +
                              $"IdleTimeoutMinutes={idleMonitor.GetExitCode()}");
                }
                catch (Exception e)
                {
                    Log2.Error(e, $"Failed to start idle monitoring service");
                }

                // The wired-network list is applied before the store is enabled, and the recheck
                // then runs on the thread pool so AfterLogin does not wait for it; its errors are
                // only logged.
                sessionStore.UpdateTrustedWiredSettings(ServiceSettings.Instance.TrustedWiredNetworks);
                sessionStore.SetEnabled(ServiceSettings.Instance.TrustedWiredNetworksEnabled);

                _ = Task.Run(() =>
                {
                    try
                    {
                        sessionStore.RecheckNetworkEnvironment();
                    }
                    catch (Exception e)
                    {
                        Log2.Error(e, "Trusted network recheck after sign-in failed");
                    }
                });

                // The continuation runs when both session-aware tasks finish, whether they succeed
                // or fault.
                _ = Task.WhenAll(onSessionStartingTask, onSessionStartedTask).ContinueWith(_ =>
                {
                    connectionEvaluator?.UpdateProviderState("login", ProviderReadiness.Incomplete);
                });
            }
            finally
            {
                // Report the failure unless the attempt already reached success.
                if (GetLoginStatus2() != LoginStatus.Logged)
                {
                    // No catch exists here, so after the state is marked Failed with a DisConnect
                    // login type, the original exception still propagates to the caller.
                    SetLoginStatus(LoginStatus.Failed);
                    loginState.LoginType = LoginType.DisConnect;
                    connectionEvaluator?.UpdateProviderState("login", ProviderReadiness.Incomplete);
                }
            }
        }
    }
}
