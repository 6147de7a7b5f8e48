/*
 * Obtains an Entra ID token for a given client id through MSAL, using the operating-system
 * account. AcquireSubjectTokenAsync first tries a silent acquire under a 60-second timeout. It
 * repeats that call with forced refresh when the token is near expiry or its expiry can't be read.
 * When the silent path fails and prompting is allowed, it falls back to an interactive prompt
 * parented to a hidden WPF window. ClassifyMsalError maps MSAL errors to NotIdpUser or Failed
 * outcomes, and the JWT helpers decode the token only to read its exp claim.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Identity.Client;
using NLog;
using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;

namespace SilentSso;

public class EntraSilentSsoProvider : IEntraSubjectTokenProvider
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static readonly string[] Scopes = ["openid", "profile", "email"];

    /// <summary>
    /// The silent path is tried first; an interactive prompt is shown only when it fails and
    /// allowInteractive is true.
    /// </summary>
    public async Task<EntraTokenResult> AcquireSubjectTokenAsync(string ssoClientId, bool allowInteractive,
        CancellationToken cancellationToken)
    {
        var app = PublicClientApplicationBuilder.Create(ssoClientId).WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient").Build();
        try
        {
            var silentResult = await AcquireSilentAsync(app, false, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // This is also true when the exp claim is missing or unreadable, so such a token
            // triggers a second silent call with forced refresh.
            if (IsExpiringSoon(silentResult.IdToken, DateTimeOffset.UtcNow))
            {
                silentResult = await AcquireSilentAsync(app, true, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            Logger.Info($"[SilentSSO] Entra token acquired silently, expires {silentResult.ExpiresOn:u}.");
            return CreateAcquiredResult(silentResult.IdToken);
        }
        catch (MsalException ex) when (!allowInteractive)
        {
            Logger.Info("[SilentSSO] Silent acquire failed (" + ex.ErrorCode + "); interactive prompts are not allowed.");
            return new EntraTokenResult
            {
                Outcome = ClassifyMsalError(ex)
            };
        }
        catch (MsalException ex)
        {
            Logger.Info("[SilentSSO] Silent acquire failed (" + ex.ErrorCode + "); trying interactive acquire.");
        }
        catch (SilentSsoCancelledException)
        {
            Logger.Warn("[SilentSSO] Silent acquire timed out.");
            if (!allowInteractive)
            {
                return CreateFailedResult();
            }
        }
        // Reached only after a silent failure while prompting is allowed.
        return await AcquireInteractiveAsync(app, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private static async Task<AuthenticationResult> AcquireSilentAsync(IPublicClientApplication app, bool forceRefresh, CancellationToken cancellationToken)
    {
        // The linked source fires on either the caller's token or the 60-second timer, so the
        // filter below must tell the two apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(60));
        try
        {
            return await app.AcquireTokenSilent(Scopes, PublicClientApplication.OperatingSystemAccount).WithForceRefresh(forceRefresh).ExecuteAsync(timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex) when (IsAuthenticationCanceled(ex, timeoutSource.IsCancellationRequested, cancellationToken.IsCancellationRequested))
        {
            throw new SilentSsoCancelledException();
        }
    }

    private async Task<EntraTokenResult> AcquireInteractiveAsync(IPublicClientApplication app, CancellationToken cancellationToken)
    {
        var application = Application.Current;
        if (application?.Dispatcher == null)
        {
            Logger.Error("[SilentSSO] Cannot host the broker prompt - no WPF application available.");
            return CreateFailedResult();
        }

        Window anchorWindow = null;
        // The anchor window is built and shown synchronously on the UI thread, so a real handle
        // exists to parent the prompt. It is 1x1, fully transparent, topmost and absent from the
        // taskbar, so the user sees only the prompt.
        var anchorHandle = application.Dispatcher.Invoke(new Func<nint>(delegate
        {
            anchorWindow = new Window
            {
                Width = 1.0,
                Height = 1.0,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Opacity = 0.0,
                ShowInTaskbar = false,
                ShowActivated = true,
                Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            // WPF makes the first window created its main window when none is set. Clearing it
            // keeps this temporary window from taking that role.
            if (application.MainWindow == anchorWindow)
                application.MainWindow = null;
            anchorWindow.Show();
            anchorWindow.Activate();
            return new System.Windows.Interop.WindowInteropHelper(anchorWindow).Handle;
        }));
        try
        {
            // A zero handle still leaves a shown window, and the finally block closes it.
            if (anchorHandle == IntPtr.Zero)
            {
                Logger.Error("[SilentSSO] Cannot host the broker prompt - the anchor window has no handle.");
                return CreateFailedResult();
            }

            Logger.Info($"[SilentSSO] Interactive acquire starting; anchor=0x{anchorHandle.ToInt64():X}.");
            var authenticationResult = await app.AcquireTokenInteractive(Scopes).WithParentActivityOrWindow(anchorHandle).ExecuteAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            Logger.Info($"[SilentSSO] Entra token acquired interactively, expires {authenticationResult.ExpiresOn:u}.");
            return CreateAcquiredResult(authenticationResult.IdToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Logger.Info("[SilentSSO] Interactive acquire cancelled by the caller.");
            throw;
        }
        catch (MsalException ex)
        {
            var outcome = ClassifyMsalError(ex);
            if (outcome == EntraTokenOutcome.NotIdpUser)
            {
                Logger.Info("[SilentSSO] Interactive acquire: not an IDP user (" + ex.ErrorCode + ").");
            }
            else
            {
                Logger.Error(ex, "[SilentSSO] Interactive acquire MSAL error '" + ex.ErrorCode + "'.");
            }
            return new EntraTokenResult
            {
                Outcome = outcome
            };
        }
        catch (Exception unexpectedException)
        {
            Logger.Error(unexpectedException, "[SilentSSO] Unexpected error during the interactive acquire.");
            return CreateFailedResult();
        }
        finally
        {
            try
            {
                // Closing runs on the UI thread on every exit path, including the early return for
                // a zero handle. A failure here is logged and does not replace the method's
                // result.
                application.Dispatcher.Invoke(new Action(anchorWindow.Close));
            }
            catch (Exception closeException)
            {
                Logger.Warn(closeException, "[SilentSSO] Failed to close the broker prompt anchor window.");
            }
        }
    }

    internal static bool IsNoNetworkError(MsalException a)
    {
        // Matches case-insensitively anywhere in the message; a null exception or null message
        // gives false.
        if (a != null)
        {
            var message = a.Message;
            if (message != null)
            {
                return message.Contains("NoNetwork", StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }

    internal static bool IsExpiringSoon(string a, DateTimeOffset d)
    {
        var expiry = GetTokenExpiry(a);
        if (expiry.HasValue)
        {
            // Example: with exp 1000 and now 950, the test is 1000 <= 1010, so the token counts as
            // expiring; at now 900 it does not.
            return expiry.Value <= d.AddSeconds(60.0);
        }
        return true;
    }

    internal static DateTimeOffset? GetTokenExpiry(string a)
    {
        if (string.IsNullOrWhiteSpace(a))
        {
            return null;
        }
        // Only the second dot-separated segment, the payload, is decoded. A string without a dot
        // has no payload and yields null.
        var tokenParts = a.Split('.');
        if (tokenParts.Length < 2)
        {
            return null;
        }
        try
        {
            using var jsonDocument = JsonDocument.Parse(DecodeBase64Url(tokenParts[1]), default(JsonDocumentOptions));
            if (!jsonDocument.RootElement.TryGetProperty("exp", out var expClaim) || !expClaim.TryGetInt64(out var expSeconds))
            {
                return null;
            }
            return DateTimeOffset.FromUnixTimeSeconds(expSeconds);
        }
        catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static byte[] DecodeBase64Url(string a)
    {
        var base64 = a.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding and uses - and _, so padding is restored from the length. A
        // 3-character segment such as abc becomes abc=, and a 2-character one gets ==. A remainder
        // of 1 is left as is, and FromBase64String then throws FormatException.
        switch (base64.Length % 4)
        {
            case 2:
                base64 += "==";
                break;
            case 3:
                base64 += "=";
                break;
        }
        return Convert.FromBase64String(base64);
    }

    internal static bool IsAuthenticationCanceled(Exception a, bool d, bool e)
    {
        // d is whether the linked timeout source fired and e whether the caller's token did. Only
        // a firing with the caller's token untouched counts as a timeout, and then only a plain
        // OperationCanceledException or an MSAL authentication_canceled error qualifies.
        if (!d || e)
        {
            return false;
        }
        if (!(a is OperationCanceledException))
        {
            var msalException = a as MsalException;
            if (msalException == null)
            {
                return false;
            }
            return msalException.ErrorCode == "authentication_canceled";
        }
        return true;
    }

    internal static EntraTokenOutcome ClassifyMsalError(MsalException a)
    {
        if (a == null)
        {
            return EntraTokenOutcome.Failed;
        }
        // A cancelled or unknown-user client error is read as the account not belonging to the
        // identity provider, not as a failure.
        if (a is MsalClientException)
        {
            if (a.ErrorCode == "authentication_canceled" || a.ErrorCode == "unknown_user")
            {
                return EntraTokenOutcome.NotIdpUser;
            }
        }
        // Service errors are matched by either code appearing in the message text. Everything
        // else, including other client errors, is Failed.
        if (a is MsalServiceException && (MessageContains(a, "AADSTS50020") || MessageContains(a, "AADSTS65004")))
        {
            return EntraTokenOutcome.NotIdpUser;
        }
        return EntraTokenOutcome.Failed;
    }

    private static bool MessageContains(MsalException a, string d)
    {
        var message = a.Message;
        if (message != null)
        {
            return message.Contains(d, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static EntraTokenResult CreateAcquiredResult(string a)
    {
        return new EntraTokenResult
        {
            Outcome = EntraTokenOutcome.Acquired,
            Token = a
        };
    }

    private static EntraTokenResult CreateFailedResult()
    {
        return new EntraTokenResult
        {
            Outcome = EntraTokenOutcome.Failed
        };
    }

    /// <summary>
    /// Private marker type that carries a silent-path timeout from AcquireSilentAsync up to
    /// AcquireSubjectTokenAsync.
    /// </summary>
    private sealed class SilentSsoCancelledException : Exception
    {
    }
}
