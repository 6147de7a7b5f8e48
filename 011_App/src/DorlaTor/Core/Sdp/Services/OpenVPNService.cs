using Newtonsoft.Json;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;

namespace DorlaTor.Core.Sdp.Services
{
    /// <summary>
    /// The SDP service connection of an OpenVPN tunnel: asks the SDP to open the network's
    /// OpenVPN service on the given port and transport protocol.
    /// </summary>
    public class OpenVPNService : AService
    {
        private readonly int port;

        private readonly string protocol;

        public override string ServiceType => "openvpn";

        public OpenVPNService(SdpChannel channel, string networkId, int port, string protocol) : base(channel, networkId)
        {
            this.port = port;
            this.protocol = protocol;
        }

        protected override ConnectionRequest CreateOpenRequest()
        {
            return new OpenVpnConnectionRequest
            {
                MessageCode = SdpCode.OpenConnectionMessageCode,
                NetworkId = NetworkId,
                Port = port,
                Protocol = protocol
            };
        }

        protected override ConnectionClose CreateCloseRequest(string serviceId)
        {
            return new ConnectionClose
            {
                MessageCode = SdpCode.CloseConnectionMessageCode,
                ServiceId = serviceId
            };
        }

        /// <summary>
        /// The open request with the port and protocol under the names the SDP answers them in
        /// (ServiceConnection).
        /// </summary>
        private sealed class OpenVpnConnectionRequest : ConnectionRequest
        {
            [JsonProperty("port")]
            public int Port { get; set; }

            [JsonProperty("protocol")]
            public string Protocol { get; set; }
        }
    }
}
