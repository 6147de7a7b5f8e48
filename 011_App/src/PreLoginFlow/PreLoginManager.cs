/*
 * Runs a pre-logon sign-in from an ID token and reports the outcome through events. Start checks
 * the token, then races DoNormalLogin on the thread pool against a 30-second delay, and turns
 * timeouts and exceptions into OnLoginFailed calls. DoNormalLogin installs a fresh in-memory user
 * profile, parses the token, validates its issuer, creates a session through the web API while
 * certificate tokens are locked, and refreshes configuration. DoAfterLogin then stamps tenant and
 * user name on the profile, clears and re-checks tenant certificates and opens channels. Only
 * after all of that are the session id and profile stored and LoginSucceed raised, while
 * LoginProgress reports three named stages along the way.
 */
namespace PreLoginFlow;

using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ChannelManagement;
using DeviceState;
using Ipc.ClientSession;
using ProfileSync;
using DorlaTor.Core;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiInterface;
using SdpSessionManagement;
using SettingsStorage;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

/// <summary>
/// PreLogin JWT Authentication
/// Authenticates user via ID token and creates SDP session
/// </summary>
public class PreLoginManager : SdpChannelServiceBase, IClientSession
{
    #region Fields

    private readonly IEventReportingSvc _eventReportingSvc;
    private readonly DorlaTor.Core.Configuration.ConfigurationManager _configManager;
    /// <summary>
    /// Created fresh by each Start call, cancelled only on timeout, and disposed and set to null in
    /// Start's finally block, so it is null whenever no Start call is in progress.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    #endregion

    #region Events

    /// <summary>
    /// Raised only at the very end of DoNormalLogin, after _sdpSessionId and _userProfile are set;
    /// subscribers attach through AddConnectedHandler.
    /// </summary>
    private event EventHandler LoginSucceed;
    /// <summary>
    /// Raised with TextEventArgs whose Key names the cause (EmptyIdToken, Timeout, Cancelled,
    /// InvalidIssuer, SessionCreationFailed or an exception type name); subscribers attach through
    /// AddDisconnectedHandler.
    /// </summary>
    private event EventHandler OnLoginFailed;
    public event Action<LoginState> LoginProgress;

    public void AddConnectedHandler(EventHandler handler)
    {
        LoginSucceed += handler;
    }

    public void RemoveConnectedHandler(EventHandler handler)
    {
        LoginSucceed -= handler;
    }

    public void AddDisconnectedHandler(EventHandler handler)
    {
        OnLoginFailed += handler;
    }

    public void RemoveDisconnectedHandler(EventHandler handler)
    {
        OnLoginFailed -= handler;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Null until a login succeeds; a later Start call does not clear it, so a failed retry leaves
    /// the previous value in place.
    /// </summary>
    private string _sdpSessionId;
    private UserProfile _userProfile;

    #endregion

    #region Constructor
    public PreLoginManager(
        SdpChannel sdpChannel,
        IChannelManager channelManager,
        IDeviceContextState deviceContextState,
        UserProfileManager userProfileManager,
        IEventReportingSvc eventReportingSvc,
        DorlaTor.Core.Configuration.ConfigurationManager configManager)
        : base(sdpChannel, channelManager, deviceContextState, userProfileManager)
    {
        _eventReportingSvc = eventReportingSvc;
        _configManager = configManager;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Gets the SDP session ID
    /// </summary>
    public string GetSessionToken()
    {
        return _sdpSessionId;
    }

    public UserProfile GetUserProfile()
    {
        return _userProfile;
    }

    /// <summary>
    /// Initiates PreLogin JWT authentication
    /// Decodes ID token, validates issuer, creates SDP session, opens channels
    /// </summary>
    /// <param name="idToken">ID token</param>
    /// <param name="tenantId">Tenant identifier</param>
    public async void Start(string idToken, string tenantId)
    {
        // Checked before any cancellation source is created, so this early return leaves
        // _cancellationTokenSource untouched.
        if (string.IsNullOrEmpty(idToken))
        {
            Log.Error("[PreLogin] Id Token is empty");
            OnLoginFailed?.Invoke(this, new TextEventArgs { Key = "EmptyIdToken", Value = "Id Token not exist" });
            return;
        }

        try
        {
                // Disposes any source that is still set before replacing it.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();

                var timeout = TimeSpan.FromSeconds(30);
                // The delay task is never cancelled; it only serves as the other contestant in
                // Task.WhenAny.
                var timeoutTask = Task.Delay(timeout);
                var cancellationToken = _cancellationTokenSource.Token;
                // Running on the thread pool hands back a task at once, so the race below can
                // start even though DoNormalLogin performs blocking web calls.
                var loginTask = Task.Run(() => DoNormalLogin(idToken, tenantId, cancellationToken));

                // WhenAny completes with whichever task finishes first and does not throw, even
                // when loginTask has faulted.
                var completedTask = await Task.WhenAny(loginTask, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    // Cancelling only signals the token, which DoAfterLogin checks after the
                    // certificate check and passes to OpenChannelAsync; loginTask is not awaited
                    // on this path, so it may keep running.
                    _cancellationTokenSource.Cancel();
                    Log.Error($"[PreLogin] Login operation timed out after {timeout.TotalSeconds} seconds");
                    OnLoginFailed?.Invoke(this, new TextEventArgs
                    {
                        Key = "Timeout",
                        Value = $"Login operation timed out after {timeout.TotalSeconds} seconds"
                    });
                }
                else
                {
                    // Awaiting the finished task rethrows its exception so the catch blocks below
                    // can report it.
                    await loginTask;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Warn("[PreLogin] Login cancelled");
                OnLoginFailed?.Invoke(this, new TextEventArgs { Key = "Cancelled", Value = "Login was cancelled" });
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[PreLogin] Login failed with exception: {ex.Message}");
                // The Key is the exception's runtime type name, e.g. "InvalidOperationException"
                // when a failure surfaces as that exception type.
                OnLoginFailed?.Invoke(this, new TextEventArgs { Key = ex.GetType().Name, Value = ex.Message });
            }
            finally
            {
                // Runs on every path, including the timeout branch, so the source is gone once
                // Start returns.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
    }

    /// <summary>
    /// Performs the actual login operation
    /// </summary>
    private async Task DoNormalLogin(string idToken, string tenantId, CancellationToken cancellationToken)
    {
        Log.Info("[PreLogin] Starting PreLogin login flow (Session0)");

        var currentSid = WindowsIdentity.GetCurrent().User.Value;
        // Settings keyed by the SID of the process identity, handed on to DoAfterLogin.
        var oSIDInfo = new SettingsStore(currentSid);

        // don't use vpn session in prelogin. use in memory session.
        SessionStore.SetCurrentUserProfile(new UserProfile());
        Log.Info($"[PreLogin] Created in-memory session for Session0, SID: {currentSid}");

        // Decode JWT ID token
        var jwtPayload = P81JwtPayload.Parse(idToken);

        string computedHost = null;
        // computedHost is filled in by the validation through ref and appears only in the failure
        // message; returning here completes loginTask normally, so this event is the only failure
        // report.
        if (!ConfigurationManager.IsValidDomain(ExtractIssuer(idToken), ref computedHost))
        {
            Log.Error($"[PreLogin] JWT issuer validation failed: {computedHost}");
            OnLoginFailed?.Invoke(this, new TextEventArgs { Key = "InvalidIssuer", Value = $"Invalid authentication server: {computedHost}" });
            return;
        }

        var authParams = new SmbWebApiAuth(jwtPayload.RawJwt, jwtPayload.TenantId, null);
        var webApiClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);

        // First of three progress stages; the session has not been created yet.
        RaiseLoginStateChanged("Remote_Authentication");

        Session sdpSession = null;
        // The paired unlock sits in finally, so the tokens are released even if session creation
        // or configuration throws.
        CertificateManager.LockTokensForUpdate();
        try
        {
            sdpSession = webApiClient.CreateSdpSession(authParams);

            // A null session is reported directly and returns without throwing, so Start sees a
            // normally completed task.
            if (sdpSession == null)
            {
                Log.Error("[PreLogin] Failed to create SDP session: CreateSdpSession returned null");
                var ex = new InvalidOperationException("Failed to create SDP session");
                OnLoginFailed?.Invoke(this, new TextEventArgs { Key = "SessionCreationFailed", Value = ex.Message });
                return;
            }

            CertificateManager.Configure(tenantId, sdpSession);

            Log.Info($"[PreLogin] Refreshing config manager for PLAP, setting user to session 0 sid {currentSid}");
            // Called after CertificateManager.Configure has been given this session, so
            // InstallationId is read only after that step.
            _configManager.Refresh(CertificateManager.InstallationId, currentSid);
            Log.Info($"phase[1/3 of identity] - plap - setting environment: {ConfigurationManager.CurrentEnvironment}");
            _configManager.Identity.setEnvironment(ConfigurationManager.CurrentEnvironment);
            CertificateManager.CheckAndLoadCertificates(tenantId);
        }
        finally
        {
            CertificateManager.UnlockTokensForUpdate();
        }

        // Any exception from DoAfterLogin propagates out of loginTask to Start's catch blocks.
        await DoAfterLogin(oSIDInfo, sdpSession, tenantId, jwtPayload.Name, cancellationToken);

        // Stored only after DoAfterLogin completes, so no failure before this line updates the
        // session id or profile.
        _sdpSessionId = sdpSession?.ToString();
        _userProfile = SessionStore.GetCurrentUserProfile();
        Log.Info("[PreLogin] PreLogin login succeeded");
        LoginSucceed?.Invoke(this, EventArgs.Empty);
    }

    private async Task DoAfterLogin(SettingsStore oSIDInfo, Session sdpSession, string tenantId, string userName, CancellationToken cancellationToken)
    {
        try
        {
            // Runs before TenantId is written onto the current profile, so the continuity check
            // happens before the new tenant is assigned.
            SessionStore.EnforceTenantContinuityAndReset(tenantId);
            SessionStore.GetCurrentUserProfile().TenantId = tenantId;
            SessionStore.GetCurrentUserProfile().UserName = userName;

            RaiseLoginStateChanged("GeneratingCertificates");

            Channel.Configure(CertificateManager, tenantId);

            await ConnectionWaiter.Configure(tenantId);

            // Clean up all certificates if any
            Log.Trace("Clean certificates");
            // Existing tenant certificates are removed before CheckCertificatesAsync runs for this
            // tenant.
            CertificateManager.ClearTenantCerts();

            var certificateUpdateResult = await CheckCertificatesAsync(tenantId);
            // First point where a timeout cancellation can stop the flow; it throws
            // OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();

            // Open SDP channels
            RaiseLoginStateChanged("OpeningSdpChannels");
            await OpenChannelAsync(cancellationToken);

            // Called only after the channels have opened without throwing.
            StoreSdpSession();

            Log.Info("[PreLogin] AfterLogin completed - session ready for VPN connection");
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"[PreLogin] AfterLogin failed: {ex.Message}");
            // The bare throw keeps the original stack trace when the exception reaches Start.
            throw;
        }
    }

    private string MapProgressStateToMessage(string state)
    {
        // Unknown states pass through unchanged, e.g. "Foo" yields "Foo".
        var message = state switch
        {
            "Remote_Authentication" => "Authenticating with remote server...",
            "GeneratingCertificates" => "Generating device certificates...",
            "OpeningSdpChannels" => "Opening secure channels...",
            _ => state
        };
        return message;
    }

    private void RaiseLoginStateChanged(string state)
    {
        var progressMessage = MapProgressStateToMessage(state);
        Log.Trace($"[PreLogin] Progress: {progressMessage}");

        // Every progress report carries Connecting status and the PreLogin login type; only the
        // message varies.
        LoginProgress?.Invoke(new LoginState
        {
            Status = LoginStatus.Connecting,
            ProgressMessage = progressMessage,
            LoginType = LoginType.PreLogin
        });
    }
    #endregion
}
