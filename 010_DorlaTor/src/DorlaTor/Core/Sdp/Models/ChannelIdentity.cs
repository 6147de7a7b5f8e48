using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Who the SDP channel belongs to (the channel update's "channelState").
    /// </summary>
    public class ChannelIdentity
    {
        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
    }
}
