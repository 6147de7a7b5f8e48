/*
 * Signs in from an ID token before any user session exists and reports the outcome through events.
 * Start rejects an empty token, then races LoginAsync against a 30-second delay, reporting
 * timeouts, cancellations and exceptions through the failure event. LoginAsync places a new
 * in-memory profile on the host, checks the token issuer and creates an SDP session under the
 * device token lock. AfterLoginAsync then stores the tenant and user on that profile, refreshes
 * certificates, registers the device and opens channels. Progress reaches subscribers as
 * LoginState values at three named steps.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiInterface;
using ServiceControllers;
using LoginState = DorlaTor.Core.Ipc.Service.LoginState;
using LoginStatus = DorlaTor.Core.Ipc.Service.LoginStatus;
using LoginType = DorlaTor.Core.Ipc.Service.LoginType;
using UserProfile = DorlaTor.Core.Ipc.Model.UserProfile;

namespace App.PreLogin
{
    /// <summary>
    /// Exposes login results through the IServiceController events, so a success looks like a
    /// service start and any failure like a stop.
    /// </summary>
    public class PreLoginService : AuthenticationServiceBase, IServiceController
    {
        private readonly IEventReportingSvc eventReporting;

        /// <summary>
        /// Created fresh by each Start call and disposed and nulled in its finally block;
        /// LoginAsync and AfterLoginAsync only receive its token.
        /// </summary>
        private CancellationTokenSource loginCancellation;

        private System.EventHandler loginSucceeded;

        private System.EventHandler loginFailed;

        private System.Action<LoginState> progressChanged;

        private string serviceName;

        private UserProfile userProfile;
        /// <summary>
        /// ServiceStarted and ServiceStopped forward their handlers to the private login delegates,
        /// which the login methods invoke directly.
        /// </summary>
        public event System.EventHandler ServiceStarted
        {
            add
            {
                loginSucceeded += value;
            }
            remove
            {
                loginSucceeded -= value;
            }
        }

        public event System.EventHandler ServiceStopped
        {
            add
            {
                loginFailed += value;
            }
            remove
            {
                loginFailed -= value;
            }
        }

        /// <summary>
        /// Subscribers get a LoginState with Processing status, the Intune login type and the
        /// display text for each step passed to ReportProgress.
        /// </summary>
        public void AddProgressChanged(System.Action<LoginState> handler)
        {
            progressChanged += handler;
        }

        public void RemoveProgressChanged(System.Action<LoginState> handler)
        {
            progressChanged -= handler;
        }

        public PreLoginService(SdpChannel channel,
        ConnectionOptions options,
        ServiceContext context,
        ServiceHost host,
        IEventReportingSvc eventReportingSvc,
        DeviceRegistrar registrar)
        : base(channel, options, context, host)
        {
            eventReporting = eventReportingSvc;
            deviceRegistrar = registrar;
        }

        private readonly DeviceRegistrar deviceRegistrar;

        public string GetServiceName()
        {
            return serviceName;
        }

        public UserProfile GetUserProfile()
        {
            return userProfile;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; every result arrives through
        /// loginSucceeded or loginFailed, and exceptions from the flow are caught here instead of
        /// escaping.
        /// </summary>
        public async void Start(string idToken, string tenantId)
        {
            if (string.IsNullOrEmpty(idToken)) 
            {
                AuthenticationServiceBase.Logger.Error("[PreLogin] Id Token is empty");
                loginFailed?.Invoke(this, new LoginErrorEventArgs
                {
                    ErrorCode = "EmptyIdToken",
                    ErrorMessage = "Id Token not exist"
                });
                return;
            }

            try
            {
                // A source left over from an earlier call is disposed before being replaced, so
                // each attempt has its own token.
                loginCancellation?.Dispose();
                loginCancellation = new CancellationTokenSource();
                
                var fwLoginTimeout = TimeSpan.FromSeconds(30);
                // Example: if LoginAsync is still running when the 30-second delay completes,
                // WhenAny returns timeoutTask, the token is cancelled and a Timeout failure is
                // raised without awaiting the login task further.
                var timeoutTask = Task.Delay(fwLoginTimeout);
                var taskLogin = LoginAsync(idToken, tenantId, loginCancellation.Token);
                
                if (await Task.WhenAny(taskLogin, timeoutTask) == timeoutTask)
                {
                    loginCancellation.Cancel();
                    AuthenticationServiceBase.Logger.Error($"[PreLogin] Login operation timed out after {fwLoginTimeout.TotalSeconds} seconds");
                    loginFailed?.Invoke(this, new LoginErrorEventArgs
                    {
                        ErrorCode = "Timeout",
                        ErrorMessage = $"Login operation timed out after {fwLoginTimeout.TotalSeconds} seconds"
                    });
                    return;
                }
                
                // Awaiting the finished task rethrows any exception from LoginAsync, so the catch
                // blocks below can turn it into an error code.
                await taskLogin;
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException, including TaskCanceledException, is reported with
                // the fixed code Cancelled instead of its type name.
                AuthenticationServiceBase.Logger.Warn("[PreLogin] Login cancelled");
                loginFailed?.Invoke(this, new LoginErrorEventArgs
                {
                    ErrorCode = "Cancelled",
                    ErrorMessage = "Login was cancelled"
                });
            }
            catch (Exception ex)
            {
                // The short type name becomes the ErrorCode, e.g. an InvalidOperationException
                // yields "InvalidOperationException".
                AuthenticationServiceBase.Logger.Error(ex, $"[PreLogin] Login failed with exception: {ex.Message}");
                loginFailed?.Invoke(this, new LoginErrorEventArgs
                {
                    ErrorCode = ex.GetType().Name,
                    ErrorMessage = ex.Message
                });
            }
            finally
            {
                // Runs on the early return after a timeout as well as on success and failure, so
                // no source survives the call.
                loginCancellation?.Dispose();
                loginCancellation = null;
            }
        }

        private async Task LoginAsync(string idToken, string tenantId, CancellationToken cancellationToken)
        {
            AuthenticationServiceBase.Logger.Info("[PreLogin] Starting PreLogin login flow (Session0)");
            
            // The SID belongs to the identity the process runs under, not to an interactive user.
            var currentUserSid = WindowsIdentity.GetCurrent().User.Value;
            var sessionContext = new SessionContext(currentUserSid);
            // A new GUID session id is installed before validation; AfterLoginAsync later writes
            // tenant and user name into this same host profile.
            Host.SetUserProfile(new UserProfile
            {
                SessionId = Guid.NewGuid().ToString()
            });
            AuthenticationServiceBase.Logger.Info($"[PreLogin] Created in-memory session for Session0, SID: {currentUserSid}");
            var jwtPayload = P81JwtPayload.Parse(idToken);
            // On a bad issuer the failure event is raised here and the method returns normally, so
            // Start sees a completed task and raises nothing more.
            if (!ConfigurationManager.IsValidDomain(AuthenticationServiceBase.GetIssuer(idToken), out var issuer))
            { 
                AuthenticationServiceBase.Logger.Error($"[PreLogin] JWT issuer validation failed: {issuer}");
                loginFailed?.Invoke(this, new LoginErrorEventArgs
                {
                    ErrorCode = "InvalidIssuer",
                    ErrorMessage = $"Invalid authentication server: {issuer}"
                });
                return;
            }
            
            var webApiAuth = new SmbWebApiAuth(jwtPayload.RawJwt, jwtPayload.TenantId);
            var webApiClient = WebApi.NewSmbWebApiClient(eventReporting);
            
            ReportProgress("Remote_Authentication");
            
            Session session;
            // The token lock covers only session creation and device configuration; the finally
            // releases it on the null-session return and on exceptions alike.
            DeviceContext.LockTokensForUpdate();
            try
            {
                session = webApiClient.CreateSdpSession(webApiAuth);
                if (session == null)
                {
                    AuthenticationServiceBase.Logger.Error("[PreLogin] Failed to create SDP session: CreateSdpSession returned null");
                    var sessionError = new InvalidOperationException("Failed to create SDP session");
                    loginFailed?.Invoke(this, new LoginErrorEventArgs
                    {
                        ErrorCode = "SessionCreationFailed",
                        ErrorMessage = sessionError.Message
                    });
                    // Same pattern as the issuer check: the failure is reported directly and the
                    // method returns without throwing.
                    return;
                }
                
                DeviceContext.Configure(tenantId, session);
                DeviceContext.CheckAndLoadCertificates(tenantId);
            }
            finally
            {
                DeviceContext.UnlockTokensForUpdate();
            }
            
            await AfterLoginAsync(sessionContext, session, tenantId, jwtPayload.Name, cancellationToken);

            // session is non-null here, so serviceName is its string form; userProfile captures
            // the profile AfterLoginAsync filled in.
            serviceName = session?.ToString();
            userProfile = Host.GetUserProfile();
            
            AuthenticationServiceBase.Logger.Info("[PreLogin] PreLogin login succeeded");
            // Raised only when AfterLoginAsync finished without throwing.
            loginSucceeded?.Invoke(this, EventArgs.Empty);
        }

        private async Task AfterLoginAsync(SessionContext sessionContext, Session session, string tenantId, string userName,
            CancellationToken cancellationToken)
        {
            try
            {
                Host.SetTenantId(tenantId);
                
                // These assignments rely on the profile LoginAsync placed on the host before
                // calling this method.
                Host.GetUserProfile().TenantId = tenantId;
                Host.GetUserProfile().UserName = userName;
                
                ReportProgress("GeneratingCertificates");
                
                DeviceConfigurator.Configure(DeviceContext, tenantId);
                await TenantConfigurator.Configure(tenantId);
                
                AuthenticationServiceBase.Logger.Trace("Clean certificates");
                // Tenant certificates are cleared before the update, and cancellation is checked
                // only after the update finishes.
                DeviceContext.ClearTenantCerts();
                await UpdateCertificatesAsync(tenantId);
                cancellationToken.ThrowIfCancellationRequested();
                
                ReportProgress("OpeningSdpChannels");
                
                var userSid = WindowsIdentity.GetCurrent()?.User?.Value;
                // The installation id is null-propagated from DeviceContext, and the SID may be
                // null if the identity has no user.
                deviceRegistrar.Register(tenantId, DeviceContext?.InstallationId, "00000000", userSid);
                
                await OpenSdpChannelsAsync(cancellationToken);
                OnLoginCompleted();
                
                AuthenticationServiceBase.Logger.Info("[PreLogin] AfterLogin completed - session ready for VPN connection");
            }
            catch (Exception ex)
            {
                AuthenticationServiceBase.Logger.Error(ex, $"[PreLogin] AfterLogin failed: {ex.Message}");
                // Logs and rethrows, so Start still turns the exception into a failure event with
                // its type name.
                throw;
            }
        }

        private void ReportProgress(string step)
        {
            string message = GetProgressMessage(step);
            AuthenticationServiceBase.Logger.Trace($"[PreLogin] Progress: {message}");
            progressChanged?.Invoke(new LoginState
            {
                Status = LoginStatus.Processing,
                ProgressMessage = message,
                LoginType = LoginType.Intune
            });
        }

        /// <summary>
        /// Maps the three known step keys to display text; any other key is returned unchanged as
        /// its own message.
        /// </summary>
        private string GetProgressMessage(string step)
        {
            switch (step)
            {
                case "Remote_Authentication": return "Authenticating with remote server...";
                case "GeneratingCertificates": return "Generating device certificates...";
                case "OpeningSdpChannels": return "Opening secure channels...";
                default: return step;
            }
        }
    }
}
