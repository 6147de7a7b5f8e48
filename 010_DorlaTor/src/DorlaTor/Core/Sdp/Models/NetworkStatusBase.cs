using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The network the device is on, as the channel status request tells the SDP: trusted or not.
    /// </summary>
    public abstract class NetworkStatusBase
    {
        [JsonProperty("isTrusted")]
        public bool IsTrusted { get; set; }
    }
}
