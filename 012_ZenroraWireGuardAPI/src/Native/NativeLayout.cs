using System;

namespace Zenrora.WireGuard.API.Native;

/// <summary>
/// Byte layout offsets and sizes for the WireGuard NT Native API structures.
/// Shared by the serializing and deserializing halves of <see cref="ConfigSerializer"/>.
/// </summary>
internal static class NativeLayout
{
    internal const int WgKeySize = 32;
    internal const int WgInterfaceListenPortOffset = 4;
    internal const int WgInterfacePrivateKeyOffset = 8;
    internal const int WgInterfacePublicKeyOffset = 40;
    internal const int WgInterfacePeersCountOffset = 72;
    /// <summary>
    /// 4-byte flags, 2-byte port plus 2 padding, two 32-byte keys, then a 4-byte peer count plus
    /// padding make 80 bytes.
    /// </summary>
    internal const int WgInterfaceSize = 80;

    internal const int WgPeerFlagsOffset = 0;
    internal const int WgPeerPublicKeyOffset = 4;
    internal const int WgPeerPresharedKeyOffset = 36;
    internal const int WgPeerPersistentKeepaliveOffset = 68;
    internal const int WgPeerEndpointOffset = 72;
    /// <summary>
    /// 28 bytes is the size of SOCKADDR_IN6, so it also holds the smaller IPv4 sockaddr.
    /// </summary>
    internal const int WgEndpointSize = 28;
    internal const int WgSockaddrInV4PortOffset = 2;
    internal const int WgSockaddrInV4AddrOffset = 4;
    internal const int WgSockaddrInV4AddrSize = 4;
    internal const int WgSockaddrIn6PortOffset = 2;
    internal const int WgSockaddrIn6FlowInfoOffset = 4;
    internal const int WgSockaddrIn6AddrOffset = 8;
    internal const int WgSockaddrIn6AddrSize = 16;
    internal const int WgPeerTxBytesOffset = 104;   // 72 (endpoint) + 28 (endpoint size), aligned to 8
    internal const int WgPeerRxBytesOffset = 112;
    internal const int WgPeerLastHandshakeOffset = 120;
    internal const int WgPeerAllowedIpsCountOffset = 128;
    /// <summary>
    /// 128 + 4 for the allowed-IP count, padded to 136; the 136-byte header has to keep the 8-byte counters
    /// aligned.
    /// </summary>
    internal const int WgPeerHeaderSize = 136;

    internal const int WgIPv4AddressSize = 4;
    internal const int WgIPv6AddressSize = 16;
    internal const int WgAllowedIpAddrOffset = 4;
    /// <summary>
    /// Family (2) plus padding to 4, a 16-byte address slot, then the cidr byte at 20, padded to
    /// 24.
    /// </summary>
    internal const int WgAllowedIpCidrOffset = 20;
    internal const int WgAllowedIpSize = 24;
    internal const int WgSockaddrInV4AddrEnd = WgSockaddrInV4AddrOffset + WgSockaddrInV4AddrSize;
    internal const int WgSockaddrIn6AddrEnd = WgSockaddrIn6AddrOffset + WgSockaddrIn6AddrSize;
    /// <summary>
    /// The end always uses the IPv6 width, so the slot is big enough for either family.
    /// </summary>
    internal const int WgAllowedIpAddrEnd = WgAllowedIpAddrOffset + WgIPv6AddressSize;

}
