/*
 * Runs interactive and silent-SSO sign-in, sign-out and idle auto-logout setup for the login
 * service. Login, LoginWithSSO and LogoutAsync all take the shared loginLock, so only one of them
 * runs at a time. The two login paths create a cancellation source and release it in finally. On
 * cancellation or error they set loginState.LoginType to Cancelled and return a failed or mapped
 * result instead of throwing. LogoutImpl tears the signed-in state down step by step, and
 * StartAutoLogoutServiceAsync configures the idle monitor from the current user profile's
 * sign-out-on-idle settings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Errors;
using NLog;
using Zenrora.CrossSolution.Logging;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using SdpSessionManagement;
using UserSessions;

namespace App.Login
{
    public partial class LoginService : SdpChannelServiceBase, ILoginSvc, IUserSessionManager
    {
        /// <summary>
        /// Starts the auto-logout service for a signed-in user.
        /// - Creates and starts the idle monitoring service.
        /// - Configures the idle timeout based on the user's profile settings.
        /// </summary>
        /// <param name="sdpSession">The user's SDP session containing profile information.</param>
        /// <param name="windowsSid">The user's Windows SID for logging.</param>
        private async Task StartAutoLogoutServiceAsync(Session sdpSession, string windowsSid)
        {
            // The session is registered with profileWatcher before the profile check, so
            // registration happens even when idle monitoring is skipped below.
            profileWatcher.RegisterSession(sdpSession);
            Log2.Info($"Auto-logout service started for user {windowsSid}");
            
            try
            {
                // The null-conditional covers both a missing profile and a missing SignOutOnIdle
                // block; either way the monitor is left unstarted.
                if (SessionStore.GetCurrentUserProfile()?.SignOutOnIdle == null)
                {
                    Log2.Warn("Cannot start idle monitoring: CurrentUserProfile or SignOutOnIdle is null");
                    return;
                }
                
                // The enabled flag and the idle timeout in minutes are pushed into idleMonitor
                // before StartAsync; the log line below reads them back through IsRunning and
                // GetExitCode.
                idleMonitor.SetRunning(SessionStore.GetCurrentUserProfile().SignOutOnIdle.SignOutOnIdleEnabled);
                idleMonitor.SetExitCode(SessionStore.GetCurrentUserProfile().SignOutOnIdle.IdleTimeoutMinutes);

                await idleMonitor.StartAsync();
                
                Log2.Info($"Idle monitoring started: IsEnabled={idleMonitor.IsRunning()}, IdleTimeoutMinutes={idleMonitor.GetExitCode()}");
            }
            catch (Exception ex)
            {
                // Errors from reading the profile or starting the monitor are logged and
                // swallowed, so the caller's sign-in flow is not interrupted.
                Log2.Error(ex, "Failed to start idle monitoring");
            }
        }

        public async Task<LoginCallResult> Login(LoginArgs args)
        {
            // A SilentSso request is recorded as None, and every other type is stored as passed;
            // this happens before the lock is awaited.
            loginState.LoginType = args.loginType == LoginType.SilentSso ? LoginType.None : args.loginType;
            // Serialize interactive login vs. background SSO re-login.
            await loginLock.WaitAsync("Login");
            // The source is declared outside the try so finally can release it; if creation
            // throws, ReleaseLoginCancellationSource receives null.
            CancellationTokenSource cts = null;
            try
            {
                cts = CreateLoginCancellationSource();

                var response = await AuthorizeIdTokenAndCompleteLoginAsync(args.idToken, args.clientPid, cts.Token);
                // Only a successful response switches LoginType to Sso. A failed response is
                // returned unchanged, with the type set on entry.
                if (response.LoginSucceeded)
                {
                    loginState.LoginType = LoginType.Sso;
                }
                return response;
            }
            catch (OperationCanceledException)
            {
                Log2.Info("Login cancelled.");
                loginState.LoginType = LoginType.Cancelled;
                ResetLoginState();
                // Cancellation is converted into a failed result rather than propagated to the
                // caller.
                return CreateFailedLoginResult(null);
            }
            catch (DpcException dpcCheckEx)
            {
                loginState.LoginType = LoginType.Cancelled;
                Log2.Error(dpcCheckEx, "DPC Check Failed, Login Cancelled");
                ResetLoginState();
                return MapLoginException(dpcCheckEx);
            }
            catch (Exception ex)
            {
                // Other exceptions are mapped without logging or ResetLoginState, unlike the
                // cancellation and DPC paths above.
                loginState.LoginType = LoginType.Cancelled;
                return MapLoginException(ex);
            }
            finally
            {
                // The lock is released before the cancellation source, on every exit path
                // including the early returns.
                loginLock.Release("Login");
                ReleaseLoginCancellationSource(cts);
            }
        }

        /// <summary>
        /// Exchanges the Azure subject token passed by the client for SDP tokens
        /// and completes the login.
        /// </summary>
        public async Task<LoginCallResult> LoginWithSSO(LoginArgs args)
        {
            // LoginType is set to Sso before waiting on the lock, so it is visible even while this
            // call is still queued.
            loginState.LoginType = LoginType.Sso;

            // Shares the login lock with LoginAsync and Logout
            // so an interactive login/logout can't overlap a SSO exchange.
            await loginLock.WaitAsync("LoginWithSSO");
            CancellationTokenSource cts = null;
            // ssoResult stays null on the early returns and on every exception, so
            // ReportSilentSsoOutcome in finally receives null for those paths.
            LoginCallResult ssoResult = null;
            try
            {
                cts = CreateLoginCancellationSource();

                // A SSO login is only meaningful when silent SSO is configured;
                // otherwise fail closed without touching the API.
                if (!ssoProvider.IsAvailable())
                {
                    Log2.Warn("[SilentSSO] LoginWithSSO called while silent SSO is not configured; failing closed.");
                    loginState.LoginType = LoginType.Cancelled;
                    return CreateFailedLoginResult(null);
                }

                if (string.IsNullOrEmpty(args.azureToken))
                {
                    Log2.Warn("[SilentSSO] LoginWithSSO called without a subject token; failing closed.");
                    loginState.LoginType = LoginType.Cancelled;
                    return CreateFailedLoginResult(null);
                }

                ssoResult = await SilentSsoLoginAsync(args.azureToken, args.clientPid, cts.Token);
                LoginCallResult response = ssoResult;
                return response;
            }
            catch (OperationCanceledException)
            {
                Log2.Info("[SilentSSO] SSO login cancelled.");
                loginState.LoginType = LoginType.Cancelled;
                ResetLoginState();
                return CreateFailedLoginResult(null);
            }
            catch (DpcException dpcCheckEx)
            {
                loginState.LoginType = LoginType.Cancelled;
                Log2.Error(dpcCheckEx, "[SilentSSO] DPC Check Failed, SSO login cancelled");
                ResetLoginState();
                return MapLoginException(dpcCheckEx);
            }
            catch (Exception ex)
            {
                loginState.LoginType = LoginType.Cancelled;
                Log2.Error(ex, "[SilentSSO] SSO login failed with an unexpected error.");
                ResetLoginState();
                return MapLoginException(ex);
            }
            finally
            {
                loginLock.Release("LoginWithSSO");
                ReleaseLoginCancellationSource(cts);
                // The outcome is reported after the lock is released, so reporting does not hold
                // up a waiting login or logout.
                ReportSilentSsoOutcome(ssoResult);
            }
        }

        public async Task LogoutAsync(LogoutNotification logoutNotification)
        {
            // LogoutImpl takes no lock itself, so any caller of it must already hold loginLock.
            await loginLock.WaitAsync("Logout");
            try
            {
                await LogoutImpl(logoutNotification);
            }
            finally
            {
                loginLock.Release("Logout");
            }
        }

        /// <summary>
        /// keepSession defaults to false; LogoutAsync never sets it, so that path always cancels
        /// auto sign-in and runs the profile.
        /// </summary>
        private async Task LogoutImpl(LogoutNotification logoutNotification, bool keepSession = false)
        {
            // An already logged-out state makes a repeated logout a no-op, and no UI sign-out
            // callbacks fire.
            if (loginState.Status == LoginStatus.LoggedOut)
            {
                Log2.Trace($"{LogIdentity.Logout(1)}LogoutImpl: _currentLoginState is Logged Out, bailing out");
                return;
            }
            
            GetUiCallbackClient()?.OnSignOutStart();
            ReportProgressStep(ProgressMessageKeys.CleanUp_UserInformation);
            Log2.Info($"{LogIdentity.Logout(1)}Logout ({logoutNotification?.Message})");

            try
            {
                // A failure to stop the idle monitor is logged, and the rest of the teardown still
                // runs.
                await idleMonitor.StopAsync();
                Log2.Info($"Idle monitoring service stopped successfully");
            }
            catch (Exception ex)
            {
                Log2.Error(ex, "Failed to stop idle monitoring service");
            }
            
            // Trigger close of wait screen if it's open
            Channel.TriggerWaitClose();
            // Split tunneling is stopped only when auto-login is not allowed and a session manager
            // exists.
            if (!GetAutoLoginAllowed() && sessionManager != null)
            {
                await sessionManager.StopSplitTunnelingAsync();
            }
            ReportProgressStep(ProgressMessageKeys.CleanUp_Protocols);
            await GetCallbackHost().Terminate("Sign out");
            accountProvider.Disable();
            clientResolver.ResetLanBlocking();
            ReportProgressStep(ProgressMessageKeys.CleanUp_Initialize);
            // When keepSession is true, both CancelAutoSignIn and RunProfileAsync are skipped.
            if (!keepSession)
            {
                CertificateManager.CancelAutoSignIn = true;
                await RunProfileAsync(SessionStore.GetCurrentUserProfile());
            }
            
            ReportProgressStep(ProgressMessageKeys.CleanUp_CleanEnvironment);
            // accountProvider.Disable and ResetLanBlocking are called a second time after the
            // settings are saved.
            SessionStore.SaveSettings2(true, false);
            accountProvider.Disable();
            clientResolver.ResetLanBlocking();
            
            // Save the session before clearing it
            var userSession = CertificateManager.CurrentUserSession;
            
            // Listeners receive the session captured just above, because CurrentUserSession is set
            // to null right after they run.
            InvokeAllSessionAware(listener => listener.OnSessionEnded(userSession));
            CertificateManager.CurrentUserSession = null;

            Channel.TriggerClose();
            GetSessionRegistry().Disable();

            PersistTrustedNetworks();
            
            // Set unauthenticated user instead of null
            WebApi.CurrentUser = new UnauthenticatedUser();

            ApplyLoggedOutState();

            GetUiCallbackClient()?.OnSignOut(logoutNotification);
            connectionEvaluator?.UpdateProviderState("login", ProviderReadiness.Ready);
            // The per-user NLog global context keys are removed so later log entries do not carry
            // the signed-out user's identifiers.
            GlobalDiagnosticsContext.Remove("UserId");
            GlobalDiagnosticsContext.Remove("DeviceId");
            GlobalDiagnosticsContext.Remove("ServiceId");
            GlobalDiagnosticsContext.Remove("NetworkId");
            GlobalDiagnosticsContext.Remove("ServiceType");
            GlobalDiagnosticsContext.Remove("ClientAddress");
        }

        private async Task EnforceSilentSsoMinimumSpacingAsync()
        {
            // The method waits until at least 5000 ms have passed since lastStateChangeTime. If
            // the last change was 1200 ms ago, the remaining spacing is 3800 ms and the delay is
            // 3800 ms. If it was 6000 ms ago, the remaining spacing is -1000 ms and the method
            // returns at once.
            TimeSpan elapsedSinceLastRelogin = DateTime.UtcNow - lastStateChangeTime;
            TimeSpan remainingSpacing = TimeSpan.FromMilliseconds(5000) - elapsedSinceLastRelogin;

            if (remainingSpacing <= TimeSpan.Zero)
            {
                return;
            }

            Log2.Info($"[SilentSSO] Pacing the next re-login cycle by {(int)remainingSpacing.TotalMilliseconds} ms");
            await Task.Delay(remainingSpacing);
        }
    }
}
