using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Asks the SDP to close a service connection.
    /// </summary>
    public class ConnectionClose
    {
        [JsonIgnore]
        public SdpCode MessageCode { get; set; }

        [JsonProperty("serviceId")]
        public string ServiceId { get; set; }
    }
}
