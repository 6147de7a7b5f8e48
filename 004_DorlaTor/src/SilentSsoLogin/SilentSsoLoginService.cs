using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AppHostContracts;
using NLog;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;

namespace SilentSsoLogin
{
    /// <summary>
    /// <see cref="ISilentSsoLoginService"/> that logs the app in via the SERVICE:
    /// acquires an Entra token as the OS-logged-in user, then asks the service to
    /// run the SSO login. Any failure fails CLOSED with Outcome = Failed.
    /// </summary>
    public class SilentSsoLoginService : ISilentSsoLoginService
    {
        /// <summary>
        /// NLog logger for this class.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Acquires the Entra token of the OS-logged-in user.
        /// </summary>
        private readonly IEntraSubjectTokenProvider entraTokenProvider;

        /// <summary>
        /// The application services, used to run the login in the service.
        /// </summary>
        private readonly IAppServices appServices;

        /// <summary>
        /// Builds a <see cref="SilentSsoLoginService"/> from its two collaborators.
        /// </summary>
        /// <param name="entraTokenProvider">Acquires the OS user's Entra token.</param>
        /// <param name="appServices">The application services used to run the login in the service.</param>
        public SilentSsoLoginService(
            IEntraSubjectTokenProvider entraTokenProvider,
            IAppServices appServices)
        {
            this.entraTokenProvider = entraTokenProvider;
            this.appServices = appServices;
        }

        /// <summary>
        /// Runs a silent SSO login in the service and returns its outcome.
        /// </summary>
        /// <param name="ssoClientId">The SSO client (application) id to acquire the token for.</param>
        /// <param name="cancellationToken">Cancels the Entra token acquisition in flight.</param>
        /// <returns>A <see cref="SsoLoginResult"/> describing the outcome (failing closed on any error).</returns>
        public async Task<SsoLoginResult> RunAsync(
            string ssoClientId,
            CancellationToken cancellationToken)
        {
            EntraTokenResult entra;
            try
            {
                entra = await entraTokenProvider
                    .AcquireSubjectTokenAsync(ssoClientId, true, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming a Failed result or a
                // failure report.
                throw;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "[SilentSSO] Unexpected error acquiring the Entra token; failing closed.");
                ReportSilentSsoFailed();
                return new SsoLoginResult { Outcome = SsoLoginOutcome.Failed };
            }

            // A null result falls to the default branch and counts as Failed.
            switch (entra?.Outcome)
            {
                // A user the identity provider does not know is a normal outcome, not a failure, so no failure event is reported.
                case EntraTokenOutcome.NotIdpUser:
                    Logger.Info("[SilentSSO] OS user is not an IDP user; skipping the service SSO login.");
                    return new SsoLoginResult { Outcome = SsoLoginOutcome.NotIdpUser };

                case EntraTokenOutcome.Acquired:
                    // Failures inside the service login are not reported through the failure
                    // event; only token acquisition failures are.
                    return await LoginInServiceAsync(entra.Token).ConfigureAwait(false);

                default:
                    Logger.Info("[SilentSSO] Entra token acquisition failed; reporting Failed.");
                    ReportSilentSsoFailed();
                    return new SsoLoginResult { Outcome = SsoLoginOutcome.Failed };
            }
        }

        /// <summary>
        /// Fires the <c>login-silent-sso-failed</c> reporting event for a failed
        /// silent-SSO attempt.
        /// </summary>
        private static void ReportSilentSsoFailed()
        {
            // The returned task is not awaited, so reporting neither delays nor can fail the login
            // result.
            Reporting.EventReporting.ReportEventAsync(
                ReportingEventV2.BuildLoginSilentSsoFailedEvent(
                    DateTime.UtcNow,
                    ErrorExtractor.Get(SilentSsoError.Failed)),
                false);
        }

        /// <summary>
        /// Runs the login in the service: builds the service <see cref="LoginArgs"/>
        /// (client process id and azure token) and translates the service result
        /// into a <see cref="SsoLoginResult"/>, failing closed on any failure.
        /// </summary>
        /// <param name="azureToken">The Entra token to send to the service.</param>
        /// <returns>The login outcome; <c>Success</c> when the service logged the app in.</returns>
        private async Task<SsoLoginResult> LoginInServiceAsync(string azureToken)
        {
            LoginArgs args = new LoginArgs
            {
                clientPid = Process.GetCurrentProcess().Id,
                azureToken = azureToken
            };

            try
            {
                var result = await appServices.LoginSvc.LoginWithSSO(args).ConfigureAwait(false);

                // Only an explicit true counts as success; a null result or a missing flag fails
                // closed.
                SsoLoginOutcome outcome =
                    result?.LoginSucceeded == true
                        ? SsoLoginOutcome.Success
                        : SsoLoginOutcome.Failed;

                Logger.Info($"[SilentSSO] Service SSO login finished with outcome {outcome}.");

                return new SsoLoginResult
                {
                    Outcome = outcome,
                    LoginResult = result
                };
            }
            catch (IpcDisconnectedException exception)
            {
                Logger.Error(exception, "[SilentSSO] Lost the service connection during the SSO login; failing closed.");
                return new SsoLoginResult { Outcome = SsoLoginOutcome.Failed };
            }
            catch (IpcMethodThrownException exception)
            {
                Logger.Error(exception, "[SilentSSO] The service SSO login threw; failing closed.");
                return new SsoLoginResult { Outcome = SsoLoginOutcome.Failed };
            }
            catch (OperationCanceledException)
            {
                // Rethrown ahead of the catch-all so cancellation is not logged as an unexpected
                // error.
                throw;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "[SilentSSO] Unexpected error during the service SSO login; failing closed.");
                return new SsoLoginResult { Outcome = SsoLoginOutcome.Failed };
            }
        }
    }
}
