using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The logout an SDP event calls for; its cause is the SDP's reason.
    /// </summary>
    public class SdpSignoutConditionNotification : LogoutNotification
    {
        public const string SdpSource = "sdp";

        public SdpSignoutConditionNotification(string cause)
        {
            Cause = cause;
            Source = SdpSource;
        }
    }
}
