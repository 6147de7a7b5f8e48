using App.Sessions;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.StateMachine;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using SdpSessionManagement;
using SettingsStorage;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UserSessions;

#nullable disable
namespace App.Login;

public partial class LoginService : SdpChannelServiceBase, ILoginSvc, IUserSessionManager
{
  /// <summary>
  /// Restores a saved session by refreshing its tokens. A null input, a failed parse or any
  /// unexpected error yields (null, Failed); cancellation ends in Failed too.
  /// </summary>
  private async Task<(DorlaTor.Core.Sdp.Session, SdpResolution)> RestoreSmbSessionAsync(
    string previousSdpSession,
    SmbWebApiClient smbApiClient,
    CancellationToken cancellationToken)
  {
    try
    {
      if (previousSdpSession == null)
        return (null, SdpResolution.Failed);
      DorlaTor.Core.Sdp.Session session = DorlaTor.Core.Sdp.Session.Parse(previousSdpSession);
      // A non-null verdict means the session is not refreshed; only ReuseWithoutRefresh hands back the
      // parsed session.
      SdpResolution? resolution = LoginService.EvaluateSessionRestorability(session);
      if (resolution.HasValue)
        return (resolution.Value == SdpResolution.ReuseWithoutRefresh ? session : null, resolution.Value);
      this.ReportConnecting(ProgressMessageKeys.RestoringSession);
      Stopwatch stopwatch = new Stopwatch();
      // Retries only network failures, every 5 seconds, until cancelled; any other HTTP error
      // returns at once.
      while (!cancellationToken.IsCancellationRequested)
      {
        try
        {
          return (smbApiClient.RefreshTokens(session, true), SdpResolution.Restored);
        }
        catch (HttpClientException ex)
        {
          // Non-network HTTP errors are final, so the status is mapped to an outcome instead of
          // retrying.
          if (!ex.NetworkIssue)
          {
            SdpResolution outcome = LoginService.ClassifyHttpError(ex);
            LoginService.Log2.Warn($"Token refresh failed (HTTP {ex.HttpStatus}); outcome: {outcome}.");
            return (null, outcome);
          }
          LoginService.Log2.Warn("Refreshing authentication tokens failed due to network problems, retrying in 5 seconds...");
          // The first network failure only starts the clock; after 60 seconds of continuous
          // failure the active user is notified once, and the clock restarts so this repeats every
          // minute.
          if (!stopwatch.IsRunning)
            stopwatch.Start();
          else if (stopwatch.ElapsedMilliseconds >= 60000L)
          {
            this.activeUserInfo?.Flush();
            stopwatch.Restart();
          }
          // A cancelled delay throws and is caught below, ending in Failed.
          await Task.Delay(5000, cancellationToken);
        }
      }
    }
    catch (Exception ex)
    {
      LoginService.Log2.Warn(ex, "Error restoring session");
    }
    return (null, SdpResolution.Failed);
  }

  /// <summary>
  /// Throws InvalidOperationException when the token has expired or the profile or tenant ID is
  /// missing, so callers must handle it.
  /// </summary>
  private async Task<DorlaTor.Core.Sdp.Session> RestorePreLoginSessionAsync(SessionInfo state)
  {
    DorlaTor.Core.Sdp.Session session = DorlaTor.Core.Sdp.Session.Parse(state.GetToken());
    if (session.HasTcpTokenExpired())
    {
      LoginService.Log2.Error("[PreLogin] Session token expired");
      throw new InvalidOperationException("Pre-login session expired");
    }
    if (state.GetProfile() == null || string.IsNullOrEmpty(state.GetProfile().TenantId))
    {
      LoginService.Log2.Error("[PreLogin] Cannot restore session: UserProfile or TenantId is null");
      throw new InvalidOperationException("Pre-login session has invalid user profile or tenant ID");
    }
    // Configure runs before loading, so certificates are loaded for this session's tenant.
    this.CertificateManager.Configure(state.GetProfile().TenantId, session);
    this.CertificateManager.CheckAndLoadCertificates(state.GetProfile().TenantId);
    // A closed channel is only logged; the session is still returned.
    if (Channel.State != SdpChannelState.Open)
      LoginService.Log2.Warn("[PreLogin] SDP channel not open, may need to reopen");
    return await Task.FromResult(session);
  }

  private async Task StartWindowsSidSessionAsync(string windowsSid)
  {
    UserSessionContext context = new UserSessionContext();
    context.userSession = new SettingsStore(windowsSid);
    this.CertificateManager.CurrentUserSession = context.userSession;
    // Starting is sent before Started to every session-aware service; the calls are not awaited
    // here.
    LoginService.Log2.Trace($"[PreLogin] Notifying {this.items.Count()} session-aware services");
    this.InvokeAllSessionAwareAsync(context.NotifyUserSessionStarting);
    this.InvokeAllSessionAwareAsync(context.NotifyUserSessionStarted);
    await Task.CompletedTask;
  }

#if LOGIN_UNREACHED_FRAGMENTS // nothing calls it: TryToSilentRenewAfterClose awaits SoftTeardownForSsoReLogin (Zenrora.Service.cs), whose steps are joined to the same members
  /// <summary>
  /// Order matters: the current user session is captured for the end notification before it is
  /// cleared, and the channel is closed only after that notification.
  /// </summary>
  private async Task TerminateRenewableSessionAsync()
  {
    SessionTerminationContext context = new SessionTerminationContext();
    this.Channel.TriggerWaitClose();
    await this.GetCallbackHost().Terminate("Renewable session expiry");
    this.accountProvider.Disable();
    this.clientResolver.ResetLanBlocking();
    context.userSession = this.CertificateManager.CurrentUserSession;
    this.InvokeAllSessionAware(context.NotifySessionEndedOnSignOut);
    this.CertificateManager.CurrentUserSession = null;
    this.Channel.TriggerClose();
    this.GetSessionRegistry().Disable();
    this.PersistTrustedNetworks();
    this.ApplyLoggedOutState();
    this.connectionEvaluator?.UpdateProviderState("login", ProviderReadiness.NotReady);
  }
#endif

  /// <summary>
  /// Returns true only when a soft teardown for silent re-login succeeded; every other path signs
  /// out through LogoutImpl and returns false.
  /// </summary>
  public async Task<bool> TryToSilentRenewAfterClose(LogoutNotification terminalNotification)
  {
    if (this.loginState.Status != LoginStatus.LoggedIn)
    {
      LoginService.Log2.Info($"[SilentSSO] Renewable session expiry while login status is {this.loginState.Status};" + " deferring to the terminal path");
      await this.LogoutImpl(terminalNotification, false);
      return false;
    }
    if (!this.CanAutoSignIn(false))
    {
      LoginService.Log2.Info("[SilentSSO] Renewable session expiry but the SSO re-login gate is closed; signing out");
      await this.LogoutImpl(terminalNotification, false);
      return false;
    }
    LoginService.Log2.Info("[SilentSSO] Renewable session expiry - starting silent re-login");
    this.lastStateChangeTime = DateTime.UtcNow;
    try
    {
      await this.SoftTeardownForSsoReLogin();
      // Set only after a successful teardown, so the failure path never leaves the service marked
      // as shutting down.
      this.isShuttingDown = true;
      return true;
    }
    catch (Exception ex)
    {
      LoginService.Log2.Error(ex, "[SilentSSO] Soft teardown failed; falling back to terminal sign-out");
      await this.LogoutImpl(terminalNotification, false);
      return false;
    }
  }
}
