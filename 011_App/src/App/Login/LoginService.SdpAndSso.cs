/*
 * Runs the SDP and SSO login steps of the login service. Device-certificate registration and
 * silent SSO token exchange both retry in a loop every 5 seconds until they succeed, hit a
 * terminal outcome or are cancelled. The SDP v2 channel is started and stopped through
 * ConnectionWaiter, and a stop waits for the Disconnected state. A pre-login DPC compliance check
 * can terminate the client host. When a renewable session expires, teardown runs first, then a
 * silent renewal attempt under loginLock, and only afterwards the UI is notified outside the lock.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Config;
using DorlaTor.Core.Common;
using DorlaTor.Core.DomainHandlers;
using Newtonsoft.Json;
using DorlaTor.Service.SplitTunnel;
using DorlaTor.Service.API.InterServices;
using DorlaTor.Core.Varutils;
using DorlaTor.Core.Common.Helpers;
using Microsoft.Extensions.Logging;
using DorlaTor.Service.WireGuard;
using static DorlaTor.Core.Constants.Tools;
using DorlaTor.Core;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Paths;
using DorlaTor.Core.Packages;
using DorlaTor.Common.Model;
using DorlaTor.Core.Persistence;
using DorlaTor.Core.Server;
using DorlaTor.Core.DNSInfo;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.DeviceAuth;
using DorlaTor.Core.Sso;
using DorlaTor.Core.Auth;
using DorlaTor.Core.Models.Sso;
using DorlaTor.Core.Models.Auth;
using DorlaTor.Core.Models.Sdp;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Ipc.Server;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Ipc.Model;
using Zenrora.WireGuard.API.exceptions;
using DorlaTor.Core.Forticlient;
using Microsoft.Win32;
using DorlaTor.Service.Update;
using DorlaTor.Update;
using static IdleTiming.IIdleTimeProvider;
using System.Security.Principal;
using DorlaTor.Core.CircuitBreaker;
using DorlaTor.Core.Cooldown;
using System.Linq;
using sdpv2.api.support.interfaces;
using sdpv2.api.constants;
using DorlaTor.Bridges.DataModels;
using DorlaTor.Service.DPCService;
using DorlaTor.Core.IdentityAssertion;
using Timers;
using Errors;
using DpcNotices;

namespace App.Login
{
    public partial class LoginService : SdpSessionManagement.SdpChannelServiceBase, DorlaTor.Core.Ipc.Service.ILoginSvc, UserSessions.IUserSessionManager

    {
 
        /// <summary>
        /// Failures with no HTTP status that are network or session errors retry without a limit
        /// and never count toward the attempt cap. Any other failure increments attempt. Trace:
        /// failures one to three raise attempt to 1, 2 and 3, and the fourth failure sees attempt
        /// &gt;= 3 and throws. Four counted failures therefore end in a sign-out error.
        /// </summary>
        private async System.Threading.Tasks.Task<DorlaTor.Core.CertificateUpdateResult> CheckAndGenerateCertificates(
            string tenantId, CancellationToken cancellationToken)
        {
                this.eventReporter.ReportEvent(ReportingEventV2.BuildLoginDeviceRegisterStartEvent(DateTime.UtcNow));
                var attempt = 0;
                var schedule = new TimeoutGate(60000L);
                while (true)
                {
                    // This check sits outside the try. A cancelled token therefore escapes the
                    // loop instead of being caught and retried.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var result = this.CertificateManager.CheckAndGenerateCertificates(tenantId);
                        this.eventReporter.ReportEvent(ReportingEventV2.BuildLoginDeviceRegisterEndEvent(DateTime.UtcNow));
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // The wrapper is built for every failure so that its HttpStatus can steer
                        // the branch, and it is what gets thrown after the last attempt.
                        var wrapped = new SdpChannelCertRegException(ex);
                        // An OperationCanceledException from the certificate manager counts as
                        // retryable here. The token check at the top of the loop, or the
                        // cancellable delay, still ends the loop if the caller's token is the one
                        // cancelled.
                        var isNetworkOrSessionError = ex is DorlaTor.Core.WebApiInterface.HttpClientException ||
                            ex is OperationCanceledException ||
                            (ex is DorlaTor.Core.Sdp.InvalidSdpSessionException && ex is not DorlaTor.Core.Sdp.MissingRefreshTokenException);

                        if (wrapped.HttpStatus is null && isNetworkOrSessionError)
                        {
                            Log2.Warn(ex,
                                "Register device certificate failed with no HTTP status (network, proxy or session refresh), retrying");
                            // When the gate reports true during the uncounted retry path, the
                            // cached active user info is cleared.
                            if (schedule.TryConsumeTimeout())
                                this.activeUserInfo?.Clear();
                        }
                        else
                        {
                            if (attempt >= 3)
                            {
                                Log2.Warn("Failed to register device certificate after maximum retries. Signing out...");
                                this.eventReporter.ReportEvent(ReportingEventV2.BuildLoginDeviceRegisterFailedEvent(
                                    DateTime.UtcNow,
                                    ErrorExtractor.Get(LoginReportError.DeviceCertificateRegisterFailed)));
                                throw wrapped;
                            }

                            Log2.Warn(ex, "Failed to register device certificate, retrying.");
                            attempt++;
                            // A counted failure resets the gate, so the uncounted network path
                            // starts from a fresh gate state afterwards.
                            schedule.ResetTimeout();
                        }
                    }

                    await System.Threading.Tasks.Task.Delay(5000, cancellationToken);
                }
        }

 
        /// <summary>
        /// Start failures are logged and swallowed, so callers carry on even if the channel did not
        /// start.
        /// </summary>
        private async System.Threading.Tasks.Task ConnectToSdpV2()
        {
            Log2.Trace("LoginHub::ConnectToSdpV2");
            try
            {
                await this.ConnectionWaiter.StartChannelAsync();
            }
            catch (System.Exception ex)
            {
                Log2.Error(ex, "LoginHub: ConnectToSdpV2 failed");
            }
        }

 
        private async System.Threading.Tasks.Task DisconnectSdpV2Async(CancellationToken cancellationToken)
        {
            var waiter = new ChannelWaitHandler();
            // The early return avoids subscribing and waiting for a Disconnected transition that
            // will never come.
            if (this.ConnectionWaiter.GetChannelState() == ChannelState.Disconnected)
            {
                Log2.Trace("Already disconnected from sdpv2, exiting");
                return;
            }
            // RunContinuationsAsynchronously keeps the awaiting continuation from running inline
            // on the thread that raises the state change.
            waiter.tcs = new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

            Log2.Trace("Subscribing to SDPV2Manager.OnStateChange to wait for Disconnected state.");
            // The listener is registered before StopChannelAsync, so a Disconnected transition
            // raised during the stop call is not missed.
            this.ConnectionWaiter.AddChannelStateListener(waiter.OnChannelStateChanged);
            try
            {
                var accepted = await this.ConnectionWaiter.StopChannelAsync();
                if (!accepted)
                {
                    Log2.Warn(
                        "SDPv2 disconnect request failed; proceeding without waiting for the Disconnected state");
                    return;
                }
                // The wait ends when waiter.tcs completes. WaitAsync throws
                // OperationCanceledException if the token is cancelled first, and the finally
                // block still unsubscribes.
                await waiter.tcs.Task.WaitAsync(cancellationToken);
            }
            finally
            {
                this.ConnectionWaiter.RemoveChannelStateListener(waiter.OnChannelStateChanged);
            }
        }

        private async System.Threading.Tasks.Task<DorlaTor.Core.Ipc.Model.LoginCallResult> SilentSsoLoginAsync(
            string azureToken, int clientPid, CancellationToken cancellationToken)
        {
            // The SSO provider's client id is passed as the first argument to the token exchange
            // on every attempt.
            var bearer = this.ssoProvider.GetAuth0ClientId();

            var schedule = new TimeoutGate(60000L);
            var attempt = 0;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The attempt counter only feeds the log text. No retry cap exists, so the loop
                // ends on a result, a non-retryable exception or cancellation.
                attempt++;

                try
                {
                    var accessToken = await this.tokenExchangeClient.ExchangeAsync(bearer, azureToken, cancellationToken);

                    // An empty exchange result is terminal and is not retried. Login type is set
                    // to NoLogin and the login state is reset before the failed result is
                    // returned.
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        Log2.Error(
                            $"[SilentSSO] Token exchange was rejected (attempt {attempt}); " +
                            "SSO login failed.");
                        this.loginState.LoginType = DorlaTor.Core.Ipc.Service.LoginType.NoLogin;
                        this.ResetLoginState();
                        return this.CreateFailedLoginResult(null);
                    }

                    var result = await this.AuthorizeIdTokenAndCompleteLoginAsync(
                        accessToken, clientPid, cancellationToken);

                    // A failed authorization also resets the login state, but the authorize result
                    // itself is returned rather than a freshly built failure.
                    if (result.LoginSucceeded)
                    {
                        Log2.Info(
                            $"[SilentSSO] SSO login completed successfully (attempt {attempt}).");
                    }
                    else
                    {
                        Log2.Error(
                            $"[SilentSSO] Authorize rejected the exchanged token (attempt {attempt}); " +
                            "SSO login failed.");
                        this.loginState.LoginType = DorlaTor.Core.Ipc.Service.LoginType.NoLogin;
                        this.ResetLoginState();
                    }

                    return result;
                }
                catch (DorlaTor.Core.WebApiInterface.HttpClientException ex) when (IsRetryableHttpError(ex))
                {
                    Log2.Trace(ex,
                        $"[SilentSSO] Transient failure (HTTP {ex.HttpStatus}, attempt {attempt}); " +
                        "retrying in 5 seconds.");

                    // When the gate reports true, a warning is logged and the active user info is
                    // flushed, and the loop keeps retrying.
                    if (schedule.TryConsumeTimeout())
                    {
                        Log2.Warn(
                            $"[SilentSSO] SSO login still failing on transient errors (attempt {attempt}).");
                        this.activeUserInfo?.Flush();
                    }
                }

                await System.Threading.Tasks.Task.Delay(5000, cancellationToken);
            }
        }

 
        private async System.Threading.Tasks.Task RunPreLoginSecurityCheckAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The check is skipped when IsSecurityCheckNotNeededForSpecificSignIn returns
                // true, which the log below attributes to implicit-token login.
                if (!await IsSecurityCheckNotNeededForSpecificSignIn())
                {
                    var msg = this.GetSessionRegistry();
                    // The bundle is saved before the connecting progress is reported and the fetch
                    // is awaited.
                    msg.SaveBundle();
                    this.ReportConnecting(ProgressMessageKeys.MessagePerformingSecurityCheck);
                    var result = await msg.FetchBundleAsync(cancellationToken);
                    Log2.Info($"[PreLogin] DPC result: {result.GetComplianceStatus()}");
                    switch (result.GetComplianceStatus())
                    {
                        // Pending and Disabled pass just like Compliant. Only NonCompliant fails,
                        // and any other status falls through without a progress report.
                        case DorlaTor.Service.DPCService.consts.DPCComplianceStatus.Pending:
                        case DorlaTor.Service.DPCService.consts.DPCComplianceStatus.Compliant:
                        case DorlaTor.Service.DPCService.consts.DPCComplianceStatus.Disabled:
                            this.ReportConnecting(ProgressMessageKeys.MessageDPCCompliant);
                            break;
                        case DorlaTor.Service.DPCService.consts.DPCComplianceStatus.NonCompliant:
                            throw new DpcException(result.Message);
                    }
                }
                else
                {
                    Log2.Info("[PreLogin] DPC check not required for Login With Implicit Token");
                }
            }
            catch (DpcException dpcEx)
            {
                Log2.Error(dpcEx, "[PreLogin] DPC check failed during pre-login session restore");
                await this.GetCallbackHost().Terminate("DPC Security check failed");
                throw;
            }
        }

 
        public async Task HandleRenewableSessionExpiry(DorlaTor.Core.Ipc.Model.LogoutNotification terminalNotification)
        {
            var gate = false;
            // Teardown runs before the outer try, so its exceptions reach the caller, whereas
            // later failures are only logged.
            await this.CompleteSessionTeardownAsync();
            try
            {
                // The lock guards only the silent renewal. It is released before the UI push so
                // that a slow or failing client callback cannot hold it.
                await this.loginLock.WaitAsync("HandleRenewableSessionExpiry");
                try
                {
                    gate = await this.TryToSilentRenewAfterClose(terminalNotification);
                }
                finally
                {
                    this.loginLock.Release("HandleRenewableSessionExpiry");
                }

                // The UI is asked to re-login only when TryToSilentRenewAfterClose returned true.
                if (gate)
                {
                    try
                    {
                        this.GetUiCallbackClient()?.OnSsoReLoginRequired();
                    }
                    catch (Exception pushEx)
                    {
                        Log2.Warn(pushEx,
                            "[SilentSSO] OnSsoReLoginRequired push failed; UI will recover on next attach");
                    }
                }
            }
            catch (Exception mainEx)
            {
                Log2.Error(mainEx, "[LoginHub] HandleRenewableSessionExpiry failed, UI will recover on next tray attach");
            }
        }
        
 
        /// <summary>
        /// Any provider failure is logged and mapped to TimeSpan.Zero, so callers read an error as
        /// no idle time.
        /// </summary>
        public async Task<TimeSpan> GetIdleTimeAsync()
        {
            try
            {
                return await this.idleTimeProvider.GetCurrentIdleTimeAsync();
            }
            catch (Exception ex)
            {
                Log2.Warn(ex, "Failed to get idle time from provider");
                return TimeSpan.Zero;
            }
        }
    }
}
