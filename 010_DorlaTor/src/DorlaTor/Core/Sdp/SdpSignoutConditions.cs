using DorlaTor.Core.Sdp.Models;
using Newtonsoft.Json;
using NLog;
using System;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// Which SDP events end the user's session: the session timing out, the SDP reporting an error
    /// on the channel, or the channel closing because the session expired.
    /// </summary>
    public static class SdpSignoutConditions
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public const string SessionTimeoutCause = "session_timeout";
        public const string SessionExpiredCause = "session_expired";

        public static bool CausesSignOut(Message message, out SdpSignoutConditionNotification notification)
        {
            notification = null;
            if (message == null)
            {
                return false;
            }

            try
            {
                switch (message.Code)
                {
                    case SdpCode.Event_Session_onTimeout:
                        notification = new SdpSignoutConditionNotification(SessionTimeoutCause);
                        return true;
                    case SdpCode.Event_ChannelError_OnUpdate:
                        notification = new SdpSignoutConditionNotification(message.GetContent<ChannelError>()?.Message);
                        return true;
                    case SdpCode.Event_Channel_OnUpdate:
                        var connection = message.GetContent<ChannelConnection>();
                        if (connection?.State == ChannelConnection.States.Closed
                            && connection.CloseReason == ChannelConnection.CloseReasons.SessionExpired)
                        {
                            notification = new SdpSignoutConditionNotification(SessionExpiredCause);
                            return true;
                        }

                        return false;
                    default:
                        return false;
                }
            }
            catch (JsonException e)
            {
                Log.Warn(e, $"Unreadable SDP message {message.Code}");
                return false;
            }
        }

        /// <summary>
        /// An exception from opening the channel ends the session when the SDP event it carries
        /// does.
        /// </summary>
        public static bool CausesSignOut(Exception exception, out SdpSignoutConditionNotification notification)
        {
            notification = null;
            return exception is SdpChannelEventException eventException
                   && CausesSignOut(eventException.EventMessage, out notification);
        }

        /// <summary>
        /// The SDP refused the channel because the tenant has no licence for the China
        /// environment.
        /// </summary>
        public static bool IsChinaLicenseMissing(Message message)
        {
            if (message?.Code != SdpCode.Event_ChannelError_OnUpdate)
            {
                return false;
            }

            try
            {
                return message.GetContent<ChannelError>()?.Message == ChannelError.Codes.LicenseMissing;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// The session timed out while its refresh token is still valid, so it can be renewed
        /// instead of signing out.
        /// </summary>
        public static bool IsRenewableSessionExpiry(Message message, Session session)
        {
            return message?.Code == SdpCode.Event_Session_onTimeout
                   && session != null
                   && !session.HasNoRefreshToken()
                   && !session.HasRefreshTokenExpired();
        }
    }
}
