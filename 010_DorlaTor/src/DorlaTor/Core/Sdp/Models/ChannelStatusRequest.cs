using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Tells the SDP which network the device is on (SdpCode.ChannelStatusRequest).
    /// </summary>
    public class ChannelStatusRequest
    {
        [JsonProperty("trustedNetwork")]
        public NetworkStatusBase TrustedNetwork { get; set; }
    }
}
