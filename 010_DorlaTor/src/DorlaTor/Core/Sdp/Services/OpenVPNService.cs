using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;

namespace DorlaTor.Core.Sdp.Services
{
    /// <summary>
    /// The OpenVPN service connection of a network, opened through the SDP channel on the given
    /// port and transport ("udp" or "tcp").
    /// </summary>
    public class OpenVPNService : AService
    {
        private readonly int _port;
        private readonly string _protocol;

        public OpenVPNService(SdpChannel channel, string networkId, int port, string protocol) : base(channel, networkId)
        {
            _port = port;
            _protocol = protocol;
        }

        public override string ServiceType => "openvpn";

        protected override ConnectionRequest CreateOpenRequest()
        {
            return new OpenVpnConnectionRequest
            {
                MessageCode = SdpCode.OpenConnectionMessageCode,
                NetworkId = NetworkId,
                Port = _port,
                Protocol = _protocol,
            };
        }

        protected override ConnectionClose CreateCloseRequest(string serviceId)
        {
            return new ConnectionClose
            {
                MessageCode = SdpCode.CloseConnectionMessageCode,
                ServiceId = serviceId,
            };
        }
    }
}
