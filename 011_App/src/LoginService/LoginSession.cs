/*
 * Runs the service-side sign-in and sign-out of the Windows user who owns the calling client
 * process, against the SDP backend. Each public entry point (Login, LoginWithImplicitToken,
 * ImplicitLogin, AutoLogin, Logout) takes _loginLock, resolves the caller's SID to a loaded user
 * profile and gets an SDP session, either from the web API or from the stored profile. It then
 * hands off to CompleteLoginProcess, which opens the SDP channel, waits for security checks, saves
 * the protected session and notifies session-aware objects. Login failures come back as a
 * LoginCallResult instead of an exception. _currentLoginState is the single shared state object:
 * it is changed in place at each step and pushed to both the LoginStatusChanged event and the IPC
 * callback.
 */
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Osquery;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Security;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using DorlaTor.Service.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.Security.Principal;
using System.Threading.Tasks;
using LoginState = DorlaTor.Core.Ipc.Service.LoginState;
using LoginStatus = DorlaTor.Core.Ipc.Service.LoginStatus;

namespace LoginServices
{
    /// <summary>
    /// Implements both the IPC login service and the login context over one shared set of device,
    /// channel and profile objects; the login and logout entry points are serialized through
    /// _loginLock.
    /// </summary>
    public class LoginSession : ILoginSvc, ILoginContext
    {
        /// <summary>
        /// Raised with the _currentLoginState object on every status change, before the IPC
        /// callback is told.
        /// </summary>
        public event Action<DorlaTor.Core.Ipc.Service.LoginState> LoginStatusChanged;

        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so it is shared by every LoginSession and replaced each time the constructor
        /// runs; all profile reads and saves in this class go through it.
        /// </summary>
        private static UserProfileService userProfile;

        /// <summary>
        /// Materialized with ToList in the constructor, so the same objects are notified on session
        /// start and on session end.
        /// </summary>
        private readonly IEnumerable<ISessionAware> _userSessionAwareObjects;
        /// <summary>
        /// Serializes the login and logout entry points; each one releases it in a finally block
        /// under the same name it waited with.
        /// </summary>
        private readonly LoggingSemaphoreLock _loginLock = new LoggingSemaphoreLock { LogOnlyContention = false };
        /// <summary>
        /// Set and read through SetCallback and GetCallback; while it is null, only the
        /// LoginStatusChanged event is raised.
        /// </summary>
        private ILoginSvcCallback Callback;

        private readonly SdpChannel _channel;
        private readonly SecurityCheckService _securityChecksManager;
        private DeviceState _deviceState;
        private readonly NotificationSender _vpnSvc;
        private readonly CallbackHolder<ISvcToUiCallbacks> _serviceCallbackManager;
        /// <summary>
        /// The one state object returned by GetLoginStatus and passed to listeners; it is changed
        /// in place rather than replaced.
        /// </summary>
        DorlaTor.Core.Ipc.Service.LoginState _currentLoginState;

        private readonly ISessionCleanup _filesystemWatcher;
        private readonly ISessionNotifier _networkRunner;

        /// <summary>
        /// Trusted wired networks are loaded into it on AutoLogin, and it is cleared and disabled
        /// on logout.
        /// </summary>
        private NetworkMonitor _wifiAdapter;

        /// <summary>
        /// Starts in LoggedOut with an empty Sid and with the tenant and user name from the stored
        /// profile, which are null when ProtectedUserData is null.
        /// </summary>
        public LoginSession(
            SdpChannel channel,
            DeviceState deviceState,
            SecurityCheckService securityChecksManager,
            ISessionCleanup fsw,
            NotificationSender vpnSvc,
            ISessionNotifier networkServiceRunner,
            CallbackHolder<ISvcToUiCallbacks> serviceCallbackManager,
            UserProfileService serviceSettings,
            IEnumerable<ISessionAware> userSessionAwareObjects,
            NetworkMonitor wifiAdapter
            )
        {
            _channel = channel;
            _securityChecksManager = securityChecksManager;
            _filesystemWatcher = fsw;
            _networkRunner = networkServiceRunner;
            _vpnSvc = vpnSvc;
            _serviceCallbackManager = serviceCallbackManager;
            _deviceState = deviceState;
            userProfile = serviceSettings;
            _userSessionAwareObjects = userSessionAwareObjects.ToList();
            _wifiAdapter = wifiAdapter;
            _currentLoginState = new DorlaTor.Core.Ipc.Service.LoginState
            {
                TenantId = userProfile.ProtectedUserData?.TenantId,
                UserName = userProfile.ProtectedUserData?.UserName,
                Status = DorlaTor.Core.Ipc.Service.LoginStatus.LoggedOut,
                ProgressMessage = string.Empty,
                Sid = string.Empty
            };
        }

        internal ILoginSvcCallback GetCallback()
        {
            return Callback;
        }

        internal void SetCallback(ILoginSvcCallback callback)
        {
            Callback = callback;
        }

        /// <summary>
        /// Interactive login with an ID token. The token is parsed for tenant, user id and name, a
        /// new SDP session is created remotely, and CompleteLoginProcess runs with certificate
        /// cleanup.
        /// </summary>
        public async Task<LoginCallResult> Login(int clientPid, string idToken)
        {
            try
            {
                await _loginLock.WaitAsync(nameof(Login));

                // Throws if the caller's SID can't be resolved or its profile can't be loaded; the
                // generic catch turns that into the default can't-connect error.
                var userSession = GetUserSession(clientPid);

                // A fresh session id is set before the channel is configured, because
                // CompleteLoginProcess passes it to _channel.Configure.
                userProfile.ProtectedUserData.SessionId = Guid.NewGuid().ToString();

                var jwt = Auth0.P81JwtPayload.Parse(idToken);
                var auth = new SmbWebApiAuth(jwt.RawJwt, jwt.TenantId, jwt.UserId, string.Empty);

                var client = WebApi.NewSmbWebApiClient();

                ReportProgress("Remote authentication...");
                _deviceState.SdpSession = client.CreateSdpSession(auth);

                // The JWT's Name becomes the stored UserName.
                await CompleteLoginProcess(userSession, jwt.TenantId, jwt.Name, true);

                return BuildLoginResult();
            }
            catch (SecurityCheckException ex)
            {
                // Security check failures return a bare failure with no Error, while other
                // exceptions are mapped to a user-facing message.
                Logger.Error("Login Failed. Security check not started. Exception:" + ex.Message);
                return new LoginCallResult() { LoginSucceeded = false };
            }
            catch (Exception ex)
            {
                return ProcessLoginResultException(ex);
            }
            finally
            {
                _loginLock.Release(nameof(Login));
            }
        }

        /// <summary>
        /// Logs the exception and maps its type to a user-facing error; any type not listed gets
        /// the generic can't-connect message.
        /// </summary>
        private LoginCallResult ProcessLoginResultException(Exception ex)
        {
            Logger.Error(ex, "Login failed.");
            ILoginError loginError;
            switch (ex)
            {
                case SdpChannelEventException eventException:
                    {
                        // If the server event is one that forces sign-out, the logout notification
                        // itself is returned as the error; otherwise the event exception's message
                        // is shown.
                        loginError = SdpSignoutConditions.CausesSignOut(eventException.EventMessage, out var logoutNotification)
                            ? (ILoginError)logoutNotification
                            : new LoginError
                            {
                                Title = Resources.Login_SomethingWrong_Title,
                                Message = eventException.Message
                            };
                        break;
                    }
                case SdpChannelCertRegException certRegException:
                    loginError = new LoginError
                    {
                        Title = Resources.Login_SomethingWrong_Title,
                        Message = certRegException.Message
                    };
                    break;
                case SdpChannelServerCertificateException _:
                    loginError = new LoginError
                    {
                        Title = Resources.Login_ServerCertificateBad_Title,
                        Message = Resources.Contact_Administrator_Text,
                    };
                    break;
                case CaughtWebException webEx:
                    // An UNAUTHORIZED message code replaces the server text with the generic
                    // can't-connect message. Other web errors show the server's detail message,
                    // falling back to the exception message when the details or their message are
                    // null.
                    loginError = webEx.ExceptionDetails?.MessageCode == "UNAUTHORIZED"
                        ? new LoginError
                        {
                            Title = Resources.Login_SomethingWrong_Title,
                            Message = Resources.Login_CantConnect_Text
                        }
                        : new LoginError
                        {
                            Title = Resources.Login_SomethingWrong_Title,
                            Message = webEx.ExceptionDetails?.Message ?? webEx.Message
                        };
                    break;
                case IntegrityCheckException _:
                    loginError = new LoginError
                    {
                        Title = "A problem with your app was detected",
                        Message = "Please re-install Perimeter 81 and login again.",
                    };
                    break;
                default:
                    loginError = new LoginError
                    {
                        Title = Resources.Login_SomethingWrong_Title,
                        Message = Resources.Login_CantConnect_Text,
                    };
                    break;
            }
            return BuildFailedLoginResult(loginError);
        }

        /// <summary>
        /// loginError defaults to null, so callers that pass nothing produce a failure with no
        /// error to show.
        /// </summary>
        private LoginCallResult BuildFailedLoginResult(ILoginError loginError = null)
        {
            return new LoginCallResult()
            {
                LoginSucceeded = false,
                Error = loginError
            };
        }

        /// <summary>
        /// NewSdpChannelOpened is true because every caller reaches this only after
        /// CompleteLoginProcess has opened the channel.
        /// </summary>
        private LoginCallResult BuildLoginResult()
        {
            return new LoginCallResult()
            {
                LoginSucceeded = true,
                NewSdpChannelOpened = true
            };
        }

        /// <summary>
        /// Works like Login, but the caller supplies the tenant and the raw token is used without
        /// parsing; email stays empty, so the stored UserName becomes an empty string.
        /// </summary>
        public async Task<LoginCallResult> LoginWithImplicitToken(int clientPid, string idToken, string tenantId)
        {
            try
            {
                await _loginLock.WaitAsync(nameof(LoginWithImplicitToken));

                var email = string.Empty;

                var userSession = GetUserSession(clientPid);

                userProfile.ProtectedUserData.SessionId = Guid.NewGuid().ToString();

                var auth = new SmbWebApiAuth(idToken, tenantId, email, string.Empty);

                var client = WebApi.NewSmbWebApiClient();
                ReportProgress("Remote authentication...");

                _deviceState.SdpSession = client.CreateSdpSessionImplicit(auth);
                await CompleteLoginProcess(userSession, tenantId, email, true);
                return BuildLoginResult();
            }
            catch (SecurityCheckException ex)
            {
                Logger.Error("Login Failed. Security check not started. Exception:" + ex.Message);
                return new LoginCallResult() { LoginSucceeded = false };
            }
            catch (Exception ex)
            {
                return ProcessLoginResultException(ex);
            }
            finally
            {
                _loginLock.Release(nameof(LoginWithImplicitToken));
            }
        }

        /// <summary>
        /// Exchanges tenant, email and API key for a token first. An empty or null token returns a
        /// failure with no error, and no session is created.
        /// </summary>
        public async Task<LoginCallResult> ImplicitLogin(int clientPid, string tenantId, string email, string apiKey)
        {
            try
            {
                await _loginLock.WaitAsync(nameof(ImplicitLogin));

                var userSession = GetUserSession(clientPid);

                var client = WebApi.NewSmbWebApiClient();
                var dummyToken = client.ObtainImpiclitToken(tenantId, email, apiKey);

                if (string.IsNullOrEmpty(dummyToken.Token))
                {
                    return BuildFailedLoginResult();
                }

                var auth = new SmbWebApiAuth(dummyToken.Token, tenantId, email, string.Empty);

                ReportProgress("Remote authentication...");
                _deviceState.SdpSession = client.CreateSdpSessionImplicit(auth);

                await CompleteLoginProcess(userSession, tenantId, email, true);
                return BuildLoginResult();
            }
            catch (SecurityCheckException ex)
            {
                Logger.Error("Login Failed. Security check not started. Exception:" + ex.Message);
                return new LoginCallResult() { LoginSucceeded = false };
            }
            catch (Exception ex)
            {
                return ProcessLoginResultException(ex);
            }
            finally
            {
                _loginLock.Release(nameof(ImplicitLogin));
            }
        }

        /// <summary>
        /// Resolves the client process's SID and delegates. GetUserSid runs before the other
        /// overload's try block, so a bad pid surfaces as an exception from this call rather than
        /// as a LoginCallResult.
        /// </summary>
        public async Task<LoginCallResult> AutoLogin(int clientPid)
        {
            return await AutoLogin(GetUserSid(clientPid));
        }

        /// <summary>
        /// Silent login from the stored profile. If the same Windows user is already logged in, it
        /// returns success without reopening anything; a different user is signed out first.
        /// Legacy-protected profiles are migrated, and otherwise a stored SDP session is restored
        /// and login completes without certificate cleanup.
        /// </summary>
        public async Task<LoginCallResult> AutoLogin(SecurityIdentifier clientProcSid)
        {
            try
            {
                try
                {
                    await _loginLock.WaitAsync(nameof(AutoLogin));

                    if (_currentLoginState.Status == DorlaTor.Core.Ipc.Service.LoginStatus.LoggedIn)
                    {
                        // SIDs are compared case-insensitively; a match means the already
                        // logged-in Windows user is calling again.
                        if (string.Equals(_currentLoginState.Sid, clientProcSid.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            // If Reload(true) returns true, the VPN is reconnected; either way the
                            // result reports that no new channel was opened.
                            if (userProfile.Reload(true))
                            {
                                await _vpnSvc.Reconnect(nameof(AutoLogin));
                            }

                            // Calls DisconnectAndLogout directly, not Logout, which would wait on
                            // _loginLock a second time while this method holds it.
                            return new LoginCallResult() { LoginSucceeded = true, NewSdpChannelOpened = false };
                        }
                        else
                        {
                            // new user logged into windows and needs to be signed out
                            await DisconnectAndLogout(new LogoutNotification() { Title = "You were signed out", Message = "Another windows user is signing in" });
                        }
                    }

                    // Reached both on a fresh start and after the other user was signed out.
                    // Unlike the pid overload, this returns null when the profile can't be loaded,
                    // which gives a failed result with no error.
                    var userSession = GetUserSession(clientProcSid);
                    if (userSession == null)
                    {
                        return BuildFailedLoginResult();
                    }

                    // Trusted wired network settings come from the global ServiceSettings, not the
                    // user profile, and are applied before any session is restored.
                    _wifiAdapter.SetTrustedNetworks(ServiceSettings.Instance.TrustedWiredNetworks);
                    _wifiAdapter.IsEnabled = ServiceSettings.Instance.TrustedWiredNetworksEnabled;

                    var userData = userProfile.ProtectedUserData;

#pragma warning disable CS0612 // Type or member is obsolete, as this method is used to migrate the users to the new protection type
                    // Profiles still protected with the legacy machine-scope scheme are migrated.
                    // The stored session is re-protected, signed out remotely and its auth data
                    // cleared; the version is then bumped and saved, and the user is told to sign
                    // in again. Login never continues in this branch.
                    if (userData.EncryptionAlgVersion == UserProfile.EncryptionAlg.LegacyDpapiMachineScope)
                    {
                        if (!string.IsNullOrWhiteSpace(userData.ProtectedSdpSession))
                        {
                            var unprotectedSession = StringProtection.LegacyUnprotect(userData.ProtectedSdpSession);
                            userData.ProtectedSdpSession = StringProtection.Protect(unprotectedSession);
                            // CompleteLogoutProcess sets QuickLoginEnabled to false, so the next
                            // AutoLogin skips session restore and fails until the user logs in
                            // interactively.
                            await CompleteLogoutProcess(userData);
                        }

                        userData.EncryptionAlgVersion = UserProfile.EncryptionAlg.DpapiMachineScope;
                        userProfile.Save(false, false);

                        return BuildFailedLoginResult(new LoginError()
                        {
                            Title = Resources.Login_SecuritySettingsChanged_Title,
                            Message = Resources.Login_SecuritySettingsChanged_Text
                        });
                    }
#pragma warning restore CS0612 // Type or member is obsolete

                    // The device's session is cleared first, so only a session restored below can
                    // get past the null check that follows.
                    _deviceState.SdpSession = null;
                    // Restore is tried only when the device can't reconnect and the profile has a
                    // stored session, a tenant and QuickLoginEnabled equal to true. In every other
                    // case SdpSession stays null and the next check returns a failure.
                    if (!_deviceState.CanReconnect() && userProfile.ProtectedUserData.SdpSession != null && userProfile.ProtectedUserData.TenantId != null && userProfile.ProtectedUserData.QuickLoginEnabled == true)
                    {
                        //session not open, create new and try to connect
                        var client = WebApi.NewSmbWebApiClient();

                        //get current session, refreshing tokens if needed
                        _deviceState.SdpSession = RestoreSessionIfPossible(client);
                    }

                    if (_deviceState.SdpSession == null || userProfile.ProtectedUserData.TenantId == null)
                    {
                        return BuildFailedLoginResult();
                    }

                    // The stored device id is copied to the device state before the channel is
                    // configured.
                    _deviceState.DeviceId = userProfile.ProtectedUserData.DeviceId;
                    // cleanCertificates is left false, so certificates from the earlier session
                    // are kept.
                    await CompleteLoginProcess(userSession, userProfile.ProtectedUserData.TenantId, userProfile.ProtectedUserData.UserName);
                    return BuildLoginResult();
                }
                catch (SecurityCheckException ex)
                {
                    Logger.Error("Login Failed. Security check not started. Exception:" + ex.Message);
                    return new LoginCallResult() { LoginSucceeded = false };
                }
                catch (Exception ex)
                {
                    return ProcessLoginResultException(ex);
                }
            }
            finally
            {
                _loginLock.Release(nameof(AutoLogin));
            }
        }

        /// <summary>
        /// Not guarded by _loginLock. It refreshes the SWG and DPC fields from the device state,
        /// with SwgEnabled defaulting to false when _deviceState is null, and returns the shared
        /// state object.
        /// </summary>
        public Task<LoginState> GetLoginStatus()
        {
            _currentLoginState.SwgEnabled = _deviceState?.SwgOn ?? false;
            _currentLoginState.DpcCheckSucceeded = _deviceState?.DpcCheckSucceeded;
            return Task.FromResult(_currentLoginState);
        }

        /// <summary>
        /// Each progress message also sets Status to LoggingIn, so any call here marks a login as
        /// in progress.
        /// </summary>
        private void ReportProgress(string progressMessage)
        {
            _currentLoginState.Status = LoginStatus.LoggingIn;
            _currentLoginState.ProgressMessage = progressMessage;
            this.OnLoginStatusChanged(_currentLoginState);
        }

        /// <summary>
        /// Each logout progress message also sets Status to LoggingOut before listeners are
        /// notified.
        /// </summary>
        private void ReportLogoutProgress(string progressMessage)
        {
            _currentLoginState.Status = LoginStatus.LoggingOut;
            _currentLoginState.ProgressMessage = progressMessage;
            this.OnLoginStatusChanged(_currentLoginState);
        }

        /// <summary>
        /// Notifies in-process subscribers first, then the IPC callback if one is set.
        /// </summary>
        private void OnLoginStatusChanged(LoginState loginState)
        {
            LoginStatusChanged?.Invoke(loginState);
            GetCallback()?.OnLoginStatusChanged(loginState);
        }

        /// <summary>
        /// Shared final stage of every login path. It stores tenant and user name, checks file
        /// integrity, opens the SDP channel and retries once with fresh certificates on an
        /// authentication failure. It then waits for running security checks, saves the protected
        /// session and marks the state LoggedIn. The caller must set _deviceState.SdpSession
        /// beforehand, because it is converted to a string near the end.
        /// </summary>
        private async Task CompleteLoginProcess(SidIdentity userSession, string tenantId, string userName, bool cleanCertificates = false)
        {
            try
            {
                userProfile.ProtectedUserData.TenantId = tenantId;
                userProfile.ProtectedUserData.UserName = userName;

                _deviceState.SetAccessToken(tenantId);

                ReportProgress("Validating application integrity...");
                // A failed integrity check does not stop login; the inconsistencies are only
                // logged.
                if (!FileIntegrityValidation.ValidateFiles(out var inconsistences))
                {
                    Logger.Warn("File integrity check failed, inconsistencies found:");
                    Logger.Warn(inconsistences);
                }

                ReportProgress("Opening SDP Channel...");
                _channel.Configure(_deviceState, userName, tenantId, userProfile.ProtectedUserData.SessionId);

                // Only the explicit login methods pass true; AutoLogin keeps certificates from the
                // earlier session.
                if (cleanCertificates)
                {
                    Logger.Debug("Clean certificates");
                    _deviceState.Certificates.CleanCertFolder();
                }

                // A channel left in Closed_Error is fully closed first, so TriggerOpen starts from
                // a closed channel.
                if (_channel.State == SdpChannelState.Closed_Error)
                {
                    _channel.TriggerClose();
                    _channel.WaitForClose();
                }

                _channel.TriggerOpen();

                var isAuthError = false;
                // An AuthenticationException while opening is handled once: the cert folder is
                // cleaned and the channel reopened. The retry's wait is outside this try, so a
                // second failure reaches the caller's exception mapping.
                try
                {
                    await _channel.WhenOpenedOrError();
                }
                catch (AuthenticationException authEx)
                {
                    Logger.Error(authEx, $"Error opening sdp channel, generating new certificates: {authEx.Message}");
                    isAuthError = true;
                }
                if (isAuthError)
                {
                    _deviceState.Certificates.CleanCertFolder();
                    ReportProgress("Reopening SDP Channel...");
                    // create a new cert and try again
                    _channel.WaitForClose();
                    _channel.TriggerOpen();

                    await _channel.WhenOpenedOrError();
                }

                // Awaited after the error-aware wait; the security check step below is reached
                // only after this completes.
                await _channel.WhenOpened();
                // Successfully connected to server,
                // Start with the first security check
                if (_deviceState.IsSecurityCheckRunning())
                {
                    ReportProgress("Running security checks...");
                    Logger.Debug("Detected security checks running, waiting for completion...");
                    // Blocks the current thread until the checks finish. Passed only reports
                    // progress. Failed closes the channel, resets the check state to NotStarted
                    // and throws SecurityCheckException; any other status lets login continue.
                    _securityChecksManager.WaitCompletedBlocking();

                    if (_securityChecksManager.GetSecurityCheckStatus() == SecurityCheckStatus.Passed)
                    {
                        ReportProgress("Security checks have been passed successfully");
                    }
                    else if (_securityChecksManager.GetSecurityCheckStatus() == SecurityCheckStatus.Failed)
                    {
                        _channel.TriggerClose();
                        _securityChecksManager.ResetSecurityChecksRunning(SecurityCheckStatus.NotStarted);
                        throw new SecurityCheckException(_securityChecksManager.GetSecurityCheckResultMessage());
                    }
                }

                // The session is stored protected and quick login is enabled, which is what
                // AutoLogin's restore condition requires later.
                userProfile.ProtectedUserData.ProtectedSdpSession = StringProtection.Protect(_deviceState.SdpSession.ToString());
                userProfile.ProtectedUserData.QuickLoginEnabled = true;

                userProfile.Save(false, false);

                // SignedInAtLeastOnce is set after the first Save; the second Save(true, false)
                // writes it.
                if (userProfile.ProtectedUserData.SignedInAtLeastOnce == false)
                {
                    userProfile.ProtectedUserData.SignedInAtLeastOnce = true;
                }

                userProfile.Save(true, false);

                // The user session is put on the device state before session-aware objects are
                // notified.
                _deviceState.UserSession = userSession;

                ForEachSessionAware(userSessionAware =>
                {
                    userSessionAware.OnSessionStarted(userSession);
                });

                // The IP field is logged as the literal text Unknown.
                Logger.Info("Login succeded. Current user sid: {0}, Ip:{1}, Country Code: {2}, Region: {3}",
                    userSession.Sid(),
                    "Unknown", _deviceState.GetCountryCode(),
                    _deviceState.GetRegion());

                // Status becomes LoggedIn only at the very end, so any exception above leaves the
                // finally block to reset it to LoggedOut.
                _currentLoginState.Status = LoginStatus.LoggedIn;
                _currentLoginState.TenantId = userProfile.ProtectedUserData.TenantId;
                _currentLoginState.UserName = userProfile.ProtectedUserData.UserName;
                _currentLoginState.ProgressMessage = string.Empty;
                _currentLoginState.Sid = userSession.Sid();

                this.OnLoginStatusChanged(_currentLoginState);
            }
            finally
            {
                // Keeps a failed login from leaving Status at LoggingIn; this reset sends no
                // status-change notification.
                if (_currentLoginState.Status != LoginStatus.LoggedIn)
                {
                    _currentLoginState.Status = LoginStatus.LoggedOut;
                }
            }
        }

        /// <summary>
        /// Rebuilds the stored session. It returns the session unchanged while its TCP token is
        /// valid, and refreshes it through the web API when the TCP token has expired but the
        /// refresh token hasn't. It returns null when there is no stored session, no refresh token
        /// or an expired refresh token, and when any exception occurs, which is logged.
        /// </summary>
        private DorlaTor.Core.Sdp.Session RestoreSessionIfPossible(SmbWebApiClient client)
        {
            try
            {
                if (userProfile.ProtectedUserData.SdpSession == null)
                {
                    return null;
                }

                var session = DorlaTor.Core.Sdp.Session.Parse(userProfile.ProtectedUserData.SdpSession);

                if (!session.HasTcpTokenExpired())
                {
                    return session;
                }

                if (session.HasNoRefreshToken())
                {
                    return null;
                }

                ReportProgress("Refreshing authentication tokens...");
                if (!session.HasRefreshTokenExpired())
                {
                    return client.RefreshTokens(session);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error restoring session");
            }
            return null;
        }

        /// <summary>
        /// Throwing variant for the explicit login methods; a null session becomes an exception
        /// that their catch blocks map to the generic error.
        /// </summary>
        private SidIdentity GetUserSession(int pid)
        {
            var clientSid = GetUserSid(pid);
            var userSession = GetUserSession(clientSid);
            if (userSession == null)
            {
                throw new Exception(String.Format("Cannot create user session for pid {0}", pid));
            }

            return userSession;
        }

        /// <summary>
        /// Records the SID on the current state before loading, so Sid is set even when TryLoad
        /// fails and null is returned; SetChanged(false) then marks the freshly loaded profile as
        /// unchanged.
        /// </summary>
        private SidIdentity GetUserSession(SecurityIdentifier sid)
        {
            var userSession = new SidIdentity(sid.Value);

            _currentLoginState.Sid = sid.Value;
            if (!userProfile.TryLoad(userSession))
            {
                return null;
            }
            userProfile.SetChanged(false);
            return userSession;
        }

        /// <summary>
        /// Identifies the calling Windows user from the process's owner SID. Process.GetProcessById
        /// throws ArgumentException when no process has that pid, and a null SID raises
        /// InvalidOperationException.
        /// </summary>
        private static SecurityIdentifier GetUserSid(Int32 pid)
        {
            var clientProc = Process.GetProcessById(pid);
            var sid = clientProc.OwnerSid();
            if (sid.IsNullSid())
            {
                throw new InvalidOperationException($"Failed to determine SID for process {clientProc.ProcessName} (pid:{pid})");
            }
            return sid;
        }

        /// <summary>
        /// Public sign-out, serialized with the login methods through _loginLock;
        /// DisconnectAndLogout sends the callback notifications.
        /// </summary>
        public async Task Logout(LogoutNotification logoutNotification)
        {
            try
            {
                await _loginLock.WaitAsync(nameof(Logout));
                await DisconnectAndLogout(logoutNotification);
            }
            finally
            {
                _loginLock.Release(nameof(Logout));
            }
        }

        /// <summary>
        /// Tears down a logged-in session in order: channel, watchers, session id, SWG, VPN, remote
        /// sign-out with auth data cleared, save, session-aware objects, then device session,
        /// security checks, trusted networks and web API user. OnSignOutStart is always sent; if
        /// the state is already LoggedOut, only OnSignOut follows. Both callers hold _loginLock.
        /// </summary>
        private async Task DisconnectAndLogout(LogoutNotification logoutNotification)
        {
            _serviceCallbackManager?.Callback?.OnSignOutStart();

            if (_currentLoginState.Status == LoginStatus.LoggedOut)
            {
                _serviceCallbackManager?.Callback?.OnSignOut(logoutNotification);
                return;
            }

            ReportLogoutProgress("Starting sign out...");
            _channel.TriggerWaitClose();
            _filesystemWatcher?.StopWatchers();
            // Cleared before CompleteLogoutProcess and the Save below, so the saved profile keeps
            // no session id.
            userProfile.ProtectedUserData.SessionId = null;
            _deviceState.TeardownSwg(true);

            ReportLogoutProgress("Disconnecting from VPN...");
            await _vpnSvc.DisconnectVpn();
            _networkRunner.Reset();
            ReportLogoutProgress("Signing out from backend...");
            await CompleteLogoutProcess(userProfile.ProtectedUserData);

            ReportLogoutProgress("Closing session...");
            userProfile.Save(true, false);
            _networkRunner.Reset();

            // Read before it is cleared, so OnSessionEnded receives the session that was set at
            // login.
            var userSession = _deviceState.UserSession;

            ForEachSessionAware(userSessionAware =>
            {
                userSessionAware.OnSessionEnded(userSession);
            });

            _deviceState.UserSession = null;
            _channel.TriggerClose();

            // A new check is started, and a Failed result is reset to NotStarted so that the next
            // login does not start from it.
            _securityChecksManager.NewCheck();

            if (_securityChecksManager.GetSecurityCheckStatus() == SecurityCheckStatus.Failed)
            {
                _securityChecksManager.ResetSecurityChecksRunning(SecurityCheckStatus.NotStarted);
            }
            _wifiAdapter.IsEnabled = false;
            _wifiAdapter.SetTrustedNetworks(Array.Empty<TrustedWiredNetworkSetting>());

            // The web API user is reset to unauthenticated; TenantId and UserName are kept from
            // the profile while Sid is emptied.
            WebApi.CurrentUser = new UnauthenticatedUser();
            _currentLoginState.Status = LoginStatus.LoggedOut;
            _currentLoginState.TenantId = userProfile.ProtectedUserData.TenantId;
            _currentLoginState.UserName = userProfile.ProtectedUserData.UserName;
            _currentLoginState.ProgressMessage = string.Empty;
            _currentLoginState.Sid = string.Empty;

            this.OnLoginStatusChanged(_currentLoginState);

            _serviceCallbackManager?.Callback?.OnSignOut(logoutNotification);
        }

        /// <summary>
        /// Runs on the thread pool. Remote sign-out is best effort: the stored session is parsed,
        /// its tokens are refreshed if the access token has expired, and a failed or throwing
        /// logout is only logged. Local auth data is cleared in a separate try, so it is cleared
        /// even when the remote step fails.
        /// </summary>
        private async Task CompleteLogoutProcess(UserProfile userData)
        {
            await Task.Run(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(userData.SdpSession))
                    {
                        //try to logout remotely
                        var st = DorlaTor.Core.Sdp.Session.Parse(userData.SdpSession);

                        var webClient = WebApi.NewSmbWebApiClient();
                        if (st.HasAccessTokenExpired())
                        {
                            st = webClient.RefreshTokens(st);
                        }
                        // If the refresh returned null, the logout is sent with a null access
                        // token.
                        if (!webClient.Logout(new SmbWebApiAuth(st?.AccessToken, userData.TenantId, null, _deviceState.DeviceId)))
                        {
                            Logger.Warn("Failed to logout");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error logging out");
                }

                try
                {
                    //clear user data
                    userData.QuickLoginEnabled = false;
                    userData.ClearAuthData();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error clearing login info");
                }

            });
        }

        /// <summary>
        /// Runs the action on each session-aware object, logging and swallowing its exceptions so
        /// that one failing object does not stop the rest.
        /// </summary>
        private void ForEachSessionAware(Action<ISessionAware> action)
        {
            foreach (var userSessionAware in _userSessionAwareObjects)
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
    }
}
