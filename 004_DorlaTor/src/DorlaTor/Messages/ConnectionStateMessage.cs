/*
 * Carries a VPN connection state to MvvmLight messenger recipients.
 */
using GalaSoft.MvvmLight.Messaging;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Messages
{
    public class ConnectionStateMessage : MessageBase
    {
        public VPNConnectionState ConnectionState { get; set; }
    }
}
