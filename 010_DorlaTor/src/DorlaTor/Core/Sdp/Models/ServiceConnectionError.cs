using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The SDP could not open or keep a service connection.
    /// </summary>
    public class ServiceConnectionError
    {
        public enum Codes
        {
            UNKNOWN = 0,
            NO_OPENVPN_BINARY = 1,
            NO_PPTP_BINARY = 2,
            NO_WIREGUARD_BINARY = 3,
        }

        [JsonProperty("messageCode")]
        public int MessageCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("networkId")]
        public string NetworkId { get; set; }

        [JsonProperty("serviceType")]
        public string ServiceType { get; set; }
    }
}
