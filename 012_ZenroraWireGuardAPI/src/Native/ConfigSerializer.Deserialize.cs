/*
 * Parses the flat buffer returned by the driver back into a WireGuardConfig, mirroring the writer
 * in ConfigSerializer.cs. The 80-byte interface block is read first. Peers are then walked in
 * sequence from offset 80: ReadPeerLength works out each peer's length from its allowed-IP count,
 * and ReadPeer receives a span cut to exactly that length. Values guarded by flag bits become null
 * or zero when their flag is clear, and every key and address is copied out with ToArray, so the
 * result does not refer to the native buffer.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Zenrora.WireGuard.API.Native;

internal static partial class ConfigSerializer
{
    internal static unsafe WireGuardConfig Deserialize(IntPtr bufferPtr, int bytes)
    {
        // The interface block must fit before any field is read; anything shorter than 80 bytes
        // throws ArgumentException.
        if (bytes < NativeLayout.WgInterfaceSize)
        {
            throw new ArgumentException($"Buffer too small for WG_INTERFACE: {bytes} bytes", nameof(bytes));
        }

        // The span views unmanaged memory the caller owns, which must stay allocated until this
        // method returns.
        ReadOnlySpan<byte> buffer = new((void*)bufferPtr, bytes);
        uint interfaceFlags = BinaryPrimitives.ReadUInt32LittleEndian(buffer[..]);
        ushort listenPort = BinaryPrimitives.ReadUInt16LittleEndian(buffer[NativeLayout.WgInterfaceListenPortOffset..]);
        // Both keys are copied unconditionally and dropped further down if their flag bits are
        // clear.
        byte[] privateKey = buffer.Slice(NativeLayout.WgInterfacePrivateKeyOffset, NativeLayout.WgKeySize).ToArray();
        byte[] publicKey = buffer.Slice(NativeLayout.WgInterfacePublicKeyOffset, NativeLayout.WgKeySize).ToArray();
        uint peerCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer[NativeLayout.WgInterfacePeersCountOffset..]);

        List<WireGuardPeer> peers = new((int)peerCount);
        int offset = NativeLayout.WgInterfaceSize;
        for (uint i = 0; i < peerCount; i++)
        {
            // Validates the peer against the total byte count before slicing, so a truncated
            // buffer throws ArgumentException rather than reading past the end.
            int peerLen = ReadPeerLength(buffer, offset, bytes);
            peers.Add(ReadPeer(buffer[offset..(offset + peerLen)]));
            // Peers are packed back to back with no gap between them.
            offset += peerLen;
        }

        bool hasListenPort = (interfaceFlags & (uint)WgInterfaceFlags.HasListenPort) != 0;

        return new WireGuardConfig
        {
            PrivateKey = (interfaceFlags & (uint)WgInterfaceFlags.HasPrivateKey) != 0 ? privateKey : null,
            PublicKey = (interfaceFlags & (uint)WgInterfaceFlags.HasPublicKey) != 0 ? publicKey : null,
            ListenPort = hasListenPort ? listenPort : null,
            ReplacePeers = (interfaceFlags & (uint)WgInterfaceFlags.ReplacePeers) != 0,
            Peers = peers,
        };
    }

    private static int ReadPeerLength(ReadOnlySpan<byte> buffer, int offset, int bytes)
    {
        // The header has to fit before its count field is read; long arithmetic keeps offset + 136
        // from overflowing.
        if ((long)offset + NativeLayout.WgPeerHeaderSize > bytes)
        {
            throw new ArgumentException($"Buffer too small for WG_PEER at offset {offset}: {bytes} bytes", nameof(bytes));
        }

        uint allowedIpCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer[(offset + NativeLayout.WgPeerAllowedIpsCountOffset)..]);
        long peerLen = NativeLayout.WgPeerHeaderSize + (long)allowedIpCount * NativeLayout.WgAllowedIpSize;
        // Example: a peer at offset 80 with 2 allowed IPs needs 136 + 2 * 24 = 184 bytes and ends
        // at 264, which fits a 264-byte buffer exactly. The long arithmetic keeps a huge count
        // from wrapping.
        if (offset + peerLen > bytes)
        {
            throw new ArgumentException($"Buffer too small for WG_PEER with {allowedIpCount} allowed IP(s) at offset {offset}: {bytes} bytes", nameof(bytes));
        }

        return (int)peerLen;
    }

    private static WireGuardPeer ReadPeer(ReadOnlySpan<byte> peer)
    {
        // Every offset read here lies inside the 136-byte header, which ReadPeerLength has already
        // confirmed is present.
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(peer[NativeLayout.WgPeerFlagsOffset..]);

        byte[] publicKey = peer.Slice(NativeLayout.WgPeerPublicKeyOffset, NativeLayout.WgKeySize).ToArray();
        ushort keepalive = BinaryPrimitives.ReadUInt16LittleEndian(peer[NativeLayout.WgPeerPersistentKeepaliveOffset..]);
        ulong txBytes = BinaryPrimitives.ReadUInt64LittleEndian(peer[NativeLayout.WgPeerTxBytesOffset..]);
        ulong rxBytes = BinaryPrimitives.ReadUInt64LittleEndian(peer[NativeLayout.WgPeerRxBytesOffset..]);
        ulong lastHandshakeFt = BinaryPrimitives.ReadUInt64LittleEndian(peer[NativeLayout.WgPeerLastHandshakeOffset..]);
        uint allowedIpCount = BinaryPrimitives.ReadUInt32LittleEndian(peer[NativeLayout.WgPeerAllowedIpsCountOffset..]);

        List<WireGuardAllowedIp> allowedIps = new((int)allowedIpCount);
        int off = NativeLayout.WgPeerHeaderSize;
        // Allowed-IP records follow the header in 24-byte steps; the span was sized for exactly
        // this count, so every slice stays inside it.
        for (uint a = 0; a < allowedIpCount; a++)
        {
            allowedIps.Add(ReadAllowedIp(peer[off..(off + NativeLayout.WgAllowedIpSize)]));
            off += NativeLayout.WgAllowedIpSize;
        }

        bool hasPreshared = (flags & (uint)WgPeerFlags.HasPresharedKey) != 0;
        bool hasKeepalive = (flags & (uint)WgPeerFlags.HasPersistentKeepalive) != 0;
        bool hasEndpoint = (flags & (uint)WgPeerFlags.HasEndpoint) != 0;

        // Keepalive reads as 0 when its flag is clear, and a zero FILETIME handshake becomes null,
        // matching the 0 that ToFileTime's caller writes for a missing one.
        return new WireGuardPeer
        {
            PublicKey = publicKey,
            PresharedKey = hasPreshared
                ? peer.Slice(NativeLayout.WgPeerPresharedKeyOffset, NativeLayout.WgKeySize).ToArray()
                : null,
            PersistentKeepalive = hasKeepalive ? keepalive : (ushort)0,
            Endpoint = hasEndpoint ? ReadEndpoint(peer.Slice(NativeLayout.WgPeerEndpointOffset, NativeLayout.WgEndpointSize)) : null,
            AllowedIps = allowedIps,
            ReplaceAllowedIps = (flags & (uint)WgPeerFlags.ReplaceAllowedIps) != 0,
            TxBytes = txBytes,
            RxBytes = rxBytes,
            LastHandshake = lastHandshakeFt != 0 ? DateTimeFromFileTime(lastHandshakeFt) : null,
        };
    }

    private static IPEndPoint ReadEndpoint(ReadOnlySpan<byte> endpoint)
    {
        // Family is a little-endian 16-bit value, while the port is big-endian (network order), so
        // the two reads use different byte orders.
        ushort family = BinaryPrimitives.ReadUInt16LittleEndian(endpoint);
        if (family == (ushort)AddressFamily.InterNetwork)
        {
            ushort port = BinaryPrimitives.ReadUInt16BigEndian(endpoint[NativeLayout.WgSockaddrInV4PortOffset..]);
            return new IPEndPoint(new IPAddress(endpoint.Slice(NativeLayout.WgSockaddrInV4AddrOffset, NativeLayout.WgSockaddrInV4AddrSize).ToArray()), port);
        }
        if (family == (ushort)AddressFamily.InterNetworkV6)
        {
            ushort port = BinaryPrimitives.ReadUInt16BigEndian(endpoint[NativeLayout.WgSockaddrIn6PortOffset..]);
            uint scope = BinaryPrimitives.ReadUInt32LittleEndian(endpoint[NativeLayout.WgSockaddrIn6AddrEnd..]);
            byte[] addrBytes = endpoint.Slice(NativeLayout.WgSockaddrIn6AddrOffset, NativeLayout.WgSockaddrIn6AddrSize).ToArray();
            // The scope id follows the 16-byte address, where WriteEndpoint writes it.
            return new IPEndPoint(new IPAddress(addrBytes, scope), port);
        }
        // The exception is not caught in this file, so one unknown endpoint family fails the whole
        // Deserialize call.
        throw new ArgumentException($"Unsupported endpoint family {family}");
    }

    private static WireGuardAllowedIp ReadAllowedIp(ReadOnlySpan<byte> allowedIp)
    {
        ushort family = BinaryPrimitives.ReadUInt16LittleEndian(allowedIp);
        // The CIDR prefix length sits at byte 20, after a 16-byte address window; IPv4 uses only
        // the first 4 bytes of that window.
        byte cidr = allowedIp[NativeLayout.WgAllowedIpCidrOffset];
        byte[] addrBytes = family switch
        {
            (ushort)AddressFamily.InterNetwork => allowedIp.Slice(NativeLayout.WgAllowedIpAddrOffset, NativeLayout.WgIPv4AddressSize).ToArray(),
            (ushort)AddressFamily.InterNetworkV6 => allowedIp.Slice(NativeLayout.WgAllowedIpAddrOffset, NativeLayout.WgIPv6AddressSize).ToArray(),
            _ => throw new ArgumentException($"Unsupported allowed-ip family {family}"),
        };
        return new WireGuardAllowedIp
        {
            Address = new IPAddress(addrBytes),
            Cidr = cidr,
        };
    }

    /// <summary>Inverse of <c>ToFileTime</c> — converts FILETIME back to a UTC <see cref="DateTime"/>.</summary>
    private static DateTime DateTimeFromFileTime(ulong ft) => new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks((long)ft);
}
