/*
 * Lists VPN protocol kinds with their wire names via OriginalName; UndefinedProtocol is zero, so
 * an unset field reads as it.
 */
using Grpc.Core;
using App.Protocols;
using Google.Protobuf.Reflection;

namespace App.Protocols
{
    public enum VpnProtocol
    {
        [OriginalName("UNDEFINED_PROTOCOL_TYPE")]
        UndefinedProtocol = 0,

        [OriginalName("IPSEC")]
        IpSec = 1,

        [OriginalName("WIREGUARD")]
        WireGuard = 2,

        [OriginalName("OPENVPN")]
        OpenVpn = 3
    }
}
