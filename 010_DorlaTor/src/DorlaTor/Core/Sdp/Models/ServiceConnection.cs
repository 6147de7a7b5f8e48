using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The gateway side of an opened service connection: where to connect and with what.
    /// </summary>
    public class ServiceConnection
    {
        [JsonProperty("gatewayRegion")]
        public GatewayRegion GatewayRegion { get; set; }

        [JsonProperty("gatewayPublicIp")]
        public string GatewayPublicIp { get; set; }

        [JsonProperty("gatewayDns")]
        public string GatewayDNS { get; set; }

        [JsonProperty("port")]
        public int? Port { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        [JsonProperty("accessKey")]
        public string AccessKey { get; set; }
    }
}
