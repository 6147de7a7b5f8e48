/*
 * Shared base for SDP channel handlers, holding one channel, a channel manager, device context
 * state and a profile manager given by the subclass. It reads the issuer claim from a JWT payload
 * by base64url-decoding the middle segment and parsing it as JSON. It reopens the channel by first
 * settling its current state and then awaiting both the manager's channel start and the channel's
 * open-or-error signal. It saves the device context's SDP session, protected, into the current
 * user profile.
 */
using NLog;
using ChannelManagement;
using DeviceState;
using ProfileSync;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using System;
using System.Threading.Tasks;

namespace SdpSessionManagement;

/// <summary>
/// Abstract base class for SDP channel handlers.
/// Provides common JWT, certificate-check, channel-open and session-storage operations.
/// </summary>
public abstract class SdpChannelServiceBase
{
    protected static readonly Logger Log = NLog.LogManager.GetCurrentClassLogger();
    protected readonly SdpChannel Channel;
    protected readonly IChannelManager ConnectionWaiter;
    protected readonly IDeviceContextState CertificateManager;
    protected readonly UserProfileManager SessionStore;

    protected SdpChannelServiceBase(
        SdpChannel channel,
        IChannelManager connectionWaiter,
        IDeviceContextState certificateManager,
        UserProfileManager sessionStore)
    {
        Channel = channel;
        ConnectionWaiter = connectionWaiter;
        CertificateManager = certificateManager;
        SessionStore = sessionStore;
    }

    /// <summary>
    /// Extracts the JWT issuer; null if invalid.
    /// </summary>
    protected static string ExtractIssuer(string token)
    {
        try
        {
            var parts = token.Split('.');
            // A JWT is header.payload.signature, so parts[1] is the payload; a token with no dot
            // yields null without logging.
            if (parts.Length < 2)
                return null;

            var payload = DecodeBase64Url(parts[1]);
            var json = System.Text.Encoding.UTF8.GetString(payload);

            var jObject = Newtonsoft.Json.Linq.JObject.Parse(json);
            // A missing iss claim gives null, and so do bad base64 and a non-object payload,
            // because they throw and are caught here.
            return jObject["iss"]?.ToString();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to extract issuer from JWT");
            return null;
        }
    }

    protected static byte[] DecodeBase64Url(string input)
    {
        var output = input.Replace('-', '+').Replace('_', '/');
        // Restores padding stripped by base64url, e.g. length 22 gives 22 % 4 = 2, so "==" makes
        // 24. A remainder of 1 is left as is, and FromBase64String then throws.
        switch (output.Length % 4)
        {
            case 2: output += "=="; break;
            case 3: output += "="; break;
        }

        return Convert.FromBase64String(output);
    }

    /// <summary>
    /// Gets the certificate update result for a specific tenant.
    /// </summary>
    protected async Task<CertificateUpdateResult> CheckCertificatesAsync(string tenantId)
    {
        return CertificateManager.CheckAndGenerateCertificates(tenantId);
    }

    /// <summary>
    /// Reopens the SDP channel and waits until it is connected and opened or has failed.
    /// </summary>
    protected async Task OpenChannelAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // An opened channel is closed and awaited, and a Closing or Error channel is only awaited.
        // Any other state goes straight to TriggerOpen. Both waits block the calling thread.
        if (Channel.State == SdpChannelState.Opened)
        {
            Channel.TriggerClose();
            Channel.WaitForCloseIndefinitely(cancellationToken);
        }
        else if (Channel.State == SdpChannelState.Closing || Channel.State == SdpChannelState.Error)
        {
            Channel.WaitForCloseIndefinitely(cancellationToken);
        }

        Channel.TriggerOpen(null);

        // Completes only when the manager's channel start task and the channel's opened-or-error
        // task have both finished. A fault in either surfaces here.
        await Task.WhenAll(
            WaitUntilConnectedAsync(),
            Channel.WhenOpenedOrError(cancellationToken)).ConfigureAwait(false);
    }

    protected Task WaitUntilConnectedAsync()
    {
        return ConnectionWaiter.StartChannelAsync();
    }

    protected void StoreSdpSession()
    {
        // Overwrites any session already stored in the current profile with the protected text of
        // the current SdpSession.
        SessionStore.GetCurrentUserProfile().ProtectedSdpSession = StringProtection.Protect(CertificateManager.SdpSession.ToString());
    }
}
