/*
 * Runs the steps of a user login inside the login service. These steps wait for a device
 * compliance notice, restore a session saved before Windows logon, bind the user to this
 * installation on the backend, finish a login from an ID token, and start an automatic login.
 * Progress goes out through ReportConnecting. Login status changes go through SetLoginStatus and
 * NotifyLoginStateChanged on the shared loginState object, which several of these methods change.
 * Cancellation is checked between steps so a dropped login stops before its later side effects.
 */
namespace App.Login
{
    public partial class LoginService : SdpSessionManagement.SdpChannelServiceBase, DorlaTor.Core.Ipc.Service.ILoginSvc, UserSessions.IUserSessionManager
    {
        private async System.Threading.Tasks.Task WaitForDeviceSecurityCheckAsync(System.Threading.CancellationToken cancellationToken)
        {
            // When this sign-in needs no check, the method returns at once, with no progress
            // report and no wait for a notice.
            if (await IsSecurityCheckNotNeededForSpecificSignIn())
            {
                Log2.Info("DPC check not required for Login With Implicit Token");
                return;
            }

            GetSessionRegistry().SaveBundle();
            ReportConnecting(DorlaTor.Core.Resources.ProgressMessageKeys.DeviceSecurityCheck);
            Log2.Info("Waiting for DPC result...");
            // Waits for the DPC notice. Cancelling the token ends the wait with an exception, so
            // login never continues without a result.
            DpcNotices.DpcNotice notice = await GetSessionRegistry().FetchBundleAsync(cancellationToken);
            Log2.Info($"DPC result during login: {notice.GetComplianceStatus()}");
            // Pending, Compliant and Disabled all let login go on, so a pending result does not
            // block it. A status outside the four listed cases neither reports progress nor
            // throws.
            switch (notice.GetComplianceStatus())
            {
                case DorlaTor.Service.DPCService.consts.DPCComplianceStatus.Pending:
                case DorlaTor.Service.DPCService.consts.DPCComplianceStatus.Compliant:
                case DorlaTor.Service.DPCService.consts.DPCComplianceStatus.Disabled:
                    ReportConnecting(DorlaTor.Core.Resources.ProgressMessageKeys.KeyInitiated);
                    break;
                case DorlaTor.Service.DPCService.consts.DPCComplianceStatus.NonCompliant:
                    // The channel is closed first, then the exception carries the notice message
                    // up to the login caller.
                    Channel.TriggerClose();
                    throw new Errors.DpcException(notice.Message);
            }
        }

        /// <summary>
        /// Restores the session and sets status to LoggingIn. It then applies the profile config
        /// and runs the pre-login security check. Only then does it set Success with the
        /// Windows-password login type and start the SID session and auto-logout service.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyPreLoginSessionStateAsync(App.Sessions.SessionInfo state, string windowsSid, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                Log2.Info($"[PreLogin] Applying pre-login session state for Windows user {windowsSid}, backend UserId: {state.UserId}");
                DorlaTor.Core.Sdp.Session session = await RestorePreLoginSessionAsync(state);
                // Checked after the restore and before any loginState change, so a cancelled
                // restore leaves status and state untouched.
                cancellationToken.ThrowIfCancellationRequested();
                SetLoginStatus(DorlaTor.Core.Ipc.Service.LoginStatus.LoggingIn);
                loginState.TenantId = state.GetProfile().TenantId;
                loginState.UserName = state.GetProfile().UserName;
                loginState.Sid = windowsSid;
                // The first notification comes before the config and security check, so the UI
                // sees the tenant, user name and SID early.
                NotifyLoginStateChanged(loginState);
                Log2.Trace("[PreLogin] UI notified of login progress - QAUI is now responsive");
                await ApplyPreLoginConfig(state.GetProfile(), session, windowsSid);
                uiNotifier.BeginRestore();
                await RunPreLoginSecurityCheckAsync(cancellationToken);
                // An exception from the security check skips Success and every later step. Both
                // catch blocks log and rethrow.
                SetLoginStatus(DorlaTor.Core.Ipc.Service.LoginStatus.Success);
                loginState.LoginType = DorlaTor.Core.Ipc.Service.LoginType.LoginWithWindowsPassword;
                NotifyLoginStateChanged(loginState);
                await StartWindowsSidSessionAsync(windowsSid);
                await StartAutoLogoutServiceAsync(session, windowsSid);
                Log2.Info($"[PreLogin] Transition Summary: " +
                    $"WindowsSid={windowsSid}, " +
                    $"BackendUserId={state.UserId}, " +
                    $"Network={state.NetworkId}, " +
                    $"SessionAge={System.DateTime.UtcNow - state.GetTimestamp()}, " +
                    $"AutoLocation={state.GetIsEnabled()}, " +
                    $"Protocol={state.GetProtocol()}");
                Log2.Info("[PreLogin] Session state applied successfully - user is now in normal post-login state");
                // Readiness is reported only after every step succeeds, and it is skipped when no
                // evaluator is set.
                connectionEvaluator?.UpdateProviderState("login", DorlaTor.Core.Connectivity.ProviderReadiness.Ready);
            }
            catch (System.OperationCanceledException)
            {
                Log2.Warn("[PreLogin] Session restoration cancelled (likely due to user switch)");
                throw;
            }
            catch (System.Exception ex)
            {
                Log2.Error(ex, "[PreLogin] Failed to apply session state");
                throw;
            }
        }

        private async System.Threading.Tasks.Task AssignUserToDeviceWithRetryAsync(string userSid, string userEmail, string tenantId, DorlaTor.Core.WebApiForSmb.SmbWebApiClient smbApiClient)
        {
            Log2.Trace($"AssignUserToDeviceWithRetryAsync called with userSid: {userSid}, userEmail: {userEmail}, tenantid: {tenantId}");
            // A blank or whitespace email is replaced by a local address built from the tenant id
            // before the first attempt.
            if (string.IsNullOrWhiteSpace(userEmail))
            {
                userEmail = CertificateManager.BuildLocalUserEmail(tenantId);
                Log2.Warn($"User principal name is empty, using local email {userEmail} instead.");
            }

            // The loop ends only on a successful return, a non-network HttpClientException, any
            // other exception, or cancellation of the service's cancellation token during the call
            // or the delay.
            while (true)
            {
                try
                {
                    string deviceId = CertificateManager.InstallationId;
                    Log2.Trace($"CurrentUserProfile.TenantId: {tenantId} deviceId: {deviceId}");
                    ActivationData activationData = new ActivationData
                    {
                        Email = userEmail
                    };
                    DorlaTor.Core.Sdp.UserIdInfo userIdInfo = await smbApiClient.AssignUserToDeviceAsync(tenantId, deviceId, activationData, cancellation.Token);
                    Log2.Info($"AssignUserToDeviceAsync completed successfully with userId: {userIdInfo.UserId}");
                    Log2.Info($"phase[2/3 of identity] - device assign - setting tenant id: {tenantId}");
                    // Tenant id is set before user id, and both only after the backend returns a
                    // UserIdInfo. The session user SID is recorded last.
                    configurationManager.Identity.setTenantId(tenantId);
                    Log2.Info($"phase[3/3 of identity] - device assign - setting user id: {userIdInfo.UserId}");
                    configurationManager.Identity.setUserId(userIdInfo.UserId);
                    CertificateManager.SetSessionUserSid(userSid);
                    return;
                }
                catch (DorlaTor.Core.WebApiInterface.HttpClientException ex)
                {
                    if (!ex.NetworkIssue)
                    {
                        throw;
                    }
                    Log2.Warn("AssignUserToDevice failed due to network problems, retrying...");
                    // Waits 5000 ms between attempts, with no cap on the number of retries.
                    await System.Threading.Tasks.Task.Delay(5000, cancellation.Token);
                }
            }
        }

        public async System.Threading.Tasks.Task<DorlaTor.Core.Ipc.Model.LoginCallResult> AuthorizeIdTokenAndCompleteLoginAsync(string idToken, int clientPid, System.Threading.CancellationToken cancellationToken)
        {
            string invalidDomain = default;
            // Config refresh and user session creation both use the SID of the client process,
            // before the token is parsed or checked.
            RefreshConfigBeforeLogin(GetProcessOwnerSid(clientPid));
            SettingsStorage.SettingsStore settings = CreateUserSessionAndLoadProfile(clientPid);
            DorlaTor.Core.WebApiForSmb.Auth0.P81JwtPayload payload = DorlaTor.Core.WebApiForSmb.Auth0.P81JwtPayload.Parse(idToken);
            // IsValidDomain fills invalidDomain through ref when it rejects the issuer. The
            // failure is returned as a mapped login result rather than thrown.
            if (!DorlaTor.Core.ConfigurationManager.IsValidDomain(ExtractJwtIssuer(idToken), ref invalidDomain))
            {
                Log2.Error($"JWT issuer validation failed: {invalidDomain}");
                return MapLoginException(new System.UnauthorizedAccessException($"Invalid authentication server: {invalidDomain}"));
            }

            DorlaTor.Core.WebApiForSmb.SmbWebApiAuth auth = new DorlaTor.Core.WebApiForSmb.SmbWebApiAuth(payload.RawJwt, payload.TenantId, null);
            DorlaTor.Core.WebApiForSmb.SmbWebApiClient client = DorlaTor.Core.WebApiInterface.WebApi.NewSmbWebApiClient(eventReportingSvc);
            cancellationToken.ThrowIfCancellationRequested();
            ReportConnecting(DorlaTor.Core.Resources.ProgressMessageKeys.LoginInComplete);
            DorlaTor.Core.Sdp.Session session = null;
            // Session creation and configuration run under the token lock. The finally block
            // releases the lock even if CreateSdpSession or Configure throws.
            CertificateManager.LockTokensForUpdate();
            try
            {
                session = client.CreateSdpSession(auth);
                CertificateManager.Configure(payload.TenantId, session);
            }
            finally
            {
                CertificateManager.UnlockTokensForUpdate();
            }
            cancellationToken.ThrowIfCancellationRequested();
            // AfterLogin receives the settings loaded for the client process, the new session, and
            // the tenant id and name from the parsed token.
            await AfterLogin(settings, session, payload.TenantId, payload.Name, true);
            RecordSessionOwner(clientPid);
            // Registers the session held by CertificateManager after Configure, which the shown
            // code does not tie to the local session variable.
            profileWatcher.RegisterSession(CertificateManager.SdpSession);
            return CreateSuccessLoginResult();
        }

        public async System.Threading.Tasks.Task<DorlaTor.Core.Ipc.Model.LoginCallResult> AutoLogin(DorlaTor.Core.Ipc.Service.AutoLoginArgs args)
        {
            // The login type and user name are set before the client SID is resolved and the
            // SID-based auto-login runs.
            loginState.LoginType = DorlaTor.Core.Ipc.Service.LoginType.LoginWithImplicitToken;
            CertificateManager.UserName = args.userName;
            System.Security.Principal.SecurityIdentifier clientSid = GetProcessOwnerSid(args.clientPid);
            return await AutoLoginWithSid(clientSid, args.userPrincipalName, args.skipSso);
        }
    }
}
