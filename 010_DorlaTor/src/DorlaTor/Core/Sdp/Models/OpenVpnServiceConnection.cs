using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// An OpenVPN service connection: the gateway the client connects to, with the port and
    /// transport of <see cref="ServiceConnection"/>.
    /// </summary>
    public class OpenVpnServiceConnection : ServiceConnection
    {
        [JsonProperty("gatewayIp")]
        public string GatewayIP { get; set; }
    }
}
