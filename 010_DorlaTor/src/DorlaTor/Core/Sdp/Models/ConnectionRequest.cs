using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Asks the SDP to open a service connection to a network.
    /// </summary>
    public class ConnectionRequest
    {
        [JsonIgnore]
        public SdpCode MessageCode { get; set; }

        [JsonProperty("networkId")]
        public string NetworkId { get; set; }

        [JsonProperty("serviceType")]
        public string ServiceType { get; set; }

        [JsonProperty("domainName", NullValueHandling = NullValueHandling.Ignore)]
        public string DomainName { get; set; }
    }
}
