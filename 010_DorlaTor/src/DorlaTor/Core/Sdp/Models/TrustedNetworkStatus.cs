using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The device is on a trusted network: its address there, the network's name and whether the
    /// SWG stays on.
    /// </summary>
    public class TrustedNetworkStatus : NetworkStatusBase
    {
        [JsonProperty("clientIP")]
        public string ClientIP { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("swgEnabled")]
        public bool SwgEnabled { get; set; }
    }
}
