using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The VPN credentials the SDP hands out for the session.
    /// </summary>
    public class SessionSecretPair
    {
        [JsonProperty("accessKey")]
        public string AccessKey { get; set; }

        [JsonProperty("secretKey")]
        public string SecretKey { get; set; }
    }
}
