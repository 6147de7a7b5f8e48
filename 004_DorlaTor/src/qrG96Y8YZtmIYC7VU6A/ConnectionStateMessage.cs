using GalaSoft.MvvmLight.Messaging;
using DorlaTor.Core.Vpn;

namespace qrG96Y8YZtmIYC7VU6A
{
    /// <summary>
    /// Passes the VPN connection state between parts of the interface through the messenger.
    /// </summary>
    public class ConnectionStateMessage : MessageBase
    {
        public VPNConnectionState ConnectionState { get; set; }
    }
}
