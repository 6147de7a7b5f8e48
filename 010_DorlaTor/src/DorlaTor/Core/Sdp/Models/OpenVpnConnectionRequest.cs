using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Opens an OpenVPN service connection; carries the port and transport the agent connects with.
    /// </summary>
    public class OpenVpnConnectionRequest : ConnectionRequest
    {
        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }
    }
}
