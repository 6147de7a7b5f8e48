/*
 * Writes a WireGuardConfig into a caller-supplied native buffer in the flat layout that
 * Deserialize reads back: the 80-byte interface block, then each peer's 136-byte header followed
 * by its 24-byte allowed-IP records. ComputeSerializedSize gives the byte count to allocate before
 * Serialize is called, and a write past the span's end throws instead of overrunning. Absent
 * fields are skipped rather than zeroed, so the caller clears the buffer first, as
 * SetConfiguration does. Integers are little-endian except endpoint ports, which are big-endian.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Zenrora.WireGuard.API.Native;

internal static partial class ConfigSerializer
{
    /// <summary>
    /// Sizes the flat layout as the 80-byte interface, then per peer a 136-byte header plus 24
    /// bytes per allowed IP. One peer with 2 IPs gives 80 + 136 + 48 = 264 bytes.
    /// </summary>
    internal static int ComputeSerializedSize(WireGuardConfig config)
    {
        long size = NativeLayout.WgInterfaceSize;
        foreach (WireGuardPeer peer in config.Peers)
        {
            size += NativeLayout.WgPeerHeaderSize + (long)peer.AllowedIps.Count * NativeLayout.WgAllowedIpSize;
            // Checked after each peer, so an oversized running long total is rejected before the
            // cast to int can wrap.
            if (size > int.MaxValue)
            {
                throw new InvalidOperationException("WgConfig size exceeds Int32.MaxValue");
            }
        }
        return (int)size;
    }

    internal static void Serialize(WireGuardConfig config, IntPtr bufferPtr, int bufferSize)
    {
        unsafe
        {
            Span<byte> buffer = new((void*)bufferPtr, bufferSize);

            // Interface flag bits record which optional values are present; a null key or port
            // leaves its bit clear.
            uint interfaceFlags = 0;
            if (config.PrivateKey is not null) interfaceFlags |= (uint)WgInterfaceFlags.HasPrivateKey;
            if (config.PublicKey is not null) interfaceFlags |= (uint)WgInterfaceFlags.HasPublicKey;
            if (config.ListenPort is not null) interfaceFlags |= (uint)WgInterfaceFlags.HasListenPort;
            if (config.ReplacePeers) interfaceFlags |= (uint)WgInterfaceFlags.ReplacePeers;

            BinaryPrimitives.WriteUInt32LittleEndian(buffer[..], interfaceFlags);
            // With no listen port, 0 is written under a clear flag bit.
            BinaryPrimitives.WriteUInt16LittleEndian(buffer[NativeLayout.WgInterfaceListenPortOffset..], config.ListenPort ?? 0);
            if (config.PrivateKey is not null)
            {
                // AsSpan(0, 32) throws for a key shorter than 32 bytes and copies only the first
                // 32 bytes of a longer one.
                config.PrivateKey.AsSpan(0, NativeLayout.WgKeySize).CopyTo(buffer[NativeLayout.WgInterfacePrivateKeyOffset..]);
            }
            if (config.PublicKey is not null)
            {
                config.PublicKey.AsSpan(0, NativeLayout.WgKeySize).CopyTo(buffer[NativeLayout.WgInterfacePublicKeyOffset..]);
            }

            BinaryPrimitives.WriteUInt32LittleEndian(buffer[NativeLayout.WgInterfacePeersCountOffset..], (uint)config.Peers.Count);

            int offset = NativeLayout.WgInterfaceSize;
            foreach (WireGuardPeer peer in config.Peers)
            {
                // WritePeer gets the span from the current offset to the end and reports how many
                // bytes it used, which moves the offset to the next peer.
                WritePeer(buffer[offset..], peer, out int peerBytes);
                offset += peerBytes;
            }
        }
    }

    private static void WritePeer(Span<byte> peer, WireGuardPeer p, out int totalBytes)
    {
        // These three flags are set for every peer whatever its values, so the keepalive and
        // preshared-key fields are marked present even when the peer leaves them unset.
        uint flags = (uint)(WgPeerFlags.HasPublicKey | WgPeerFlags.HasPresharedKey | WgPeerFlags.HasPersistentKeepalive);
        if (p.Endpoint is not null) flags |= (uint)WgPeerFlags.HasEndpoint;
        if (p.ReplaceAllowedIps) flags |= (uint)WgPeerFlags.ReplaceAllowedIps;

        BinaryPrimitives.WriteUInt32LittleEndian(peer[NativeLayout.WgPeerFlagsOffset..], flags);
        p.PublicKey.AsSpan(0, NativeLayout.WgKeySize).CopyTo(peer[NativeLayout.WgPeerPublicKeyOffset..]);

        // A preshared key of any length other than 32 is skipped without error, leaving the field
        // as the buffer held it.
        if (p.PresharedKey is not null && p.PresharedKey.Length == NativeLayout.WgKeySize)
        {
            p.PresharedKey.AsSpan(0, NativeLayout.WgKeySize).CopyTo(peer[NativeLayout.WgPeerPresharedKeyOffset..]);
        }

        BinaryPrimitives.WriteUInt16LittleEndian(peer[NativeLayout.WgPeerPersistentKeepaliveOffset..], p.PersistentKeepalive);

        if (p.Endpoint is not null)
        {
            WriteEndpoint(peer[NativeLayout.WgPeerEndpointOffset..], p.Endpoint);
        }

        BinaryPrimitives.WriteUInt64LittleEndian(peer[NativeLayout.WgPeerTxBytesOffset..], p.TxBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(peer[NativeLayout.WgPeerRxBytesOffset..], p.RxBytes);
        // A missing handshake time is written as 0.
        BinaryPrimitives.WriteUInt64LittleEndian(peer[NativeLayout.WgPeerLastHandshakeOffset..],
            p.LastHandshake is { } t ? ToFileTime(t) : 0);

        BinaryPrimitives.WriteUInt32LittleEndian(peer[NativeLayout.WgPeerAllowedIpsCountOffset..], (uint)p.AllowedIps.Count);

        // Allowed IPs start right after the header; with 2 of them totalBytes is 136 + 48 = 184.
        int offset = NativeLayout.WgPeerHeaderSize;
        foreach (WireGuardAllowedIp ip in p.AllowedIps)
        {
            WriteAllowedIp(peer[offset..], ip);
            offset += NativeLayout.WgAllowedIpSize;
        }

        totalBytes = offset;
    }

    private static void WriteEndpoint(Span<byte> endpoint, IPEndPoint ipEp)
    {
        // Only IPv4 and IPv6 endpoints are written; any other family writes nothing here.
        if (ipEp.AddressFamily == AddressFamily.InterNetwork)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(endpoint, (ushort)AddressFamily.InterNetwork);
            BinaryPrimitives.WriteUInt16BigEndian(endpoint[NativeLayout.WgSockaddrInV4PortOffset..], (ushort)ipEp.Port);
            ipEp.Address.TryWriteBytes(endpoint[NativeLayout.WgSockaddrInV4AddrOffset..NativeLayout.WgSockaddrInV4AddrEnd], out _);
        }
        else if (ipEp.AddressFamily == AddressFamily.InterNetworkV6)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(endpoint, (ushort)AddressFamily.InterNetworkV6);
            BinaryPrimitives.WriteUInt16BigEndian(endpoint[NativeLayout.WgSockaddrIn6PortOffset..], (ushort)ipEp.Port);
            // The scope id follows the 16-byte address in sockaddr_in6; flow info stays zero.
            BinaryPrimitives.WriteUInt32LittleEndian(endpoint[NativeLayout.WgSockaddrIn6AddrEnd..], ipEp.Address.ScopeId is var s and not 0 ? unchecked((uint)s) : 0u);
            ipEp.Address.TryWriteBytes(endpoint[NativeLayout.WgSockaddrIn6AddrOffset..NativeLayout.WgSockaddrIn6AddrEnd], out _);
        }
    }

    private static void WriteAllowedIp(Span<byte> allowedIp, WireGuardAllowedIp clientIp)
    {
        if (clientIp.Address.AddressFamily == AddressFamily.InterNetwork)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(allowedIp, (ushort)AddressFamily.InterNetwork);
        }
        else if (clientIp.Address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(allowedIp, (ushort)AddressFamily.InterNetworkV6);
        }

        // The address goes into a 16-byte window starting at byte 4, so an IPv4 address fills the
        // first 4 bytes and the rest keeps the buffer's earlier contents.
        clientIp.Address.TryWriteBytes(allowedIp[NativeLayout.WgAllowedIpAddrOffset..NativeLayout.WgAllowedIpAddrEnd], out _);
        allowedIp[NativeLayout.WgAllowedIpCidrOffset] = clientIp.Cidr;
    }

    /// <summary>Converts a .NET UTC datetime to a Windows FILETIME. Returns 0 for pre-1601 dates (no handshake).</summary>
    private static ulong ToFileTime(DateTime utc) => utc < DateTime.MinValue.AddYears(1600)
        ? 0UL
        : (ulong)(utc - new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks;
}
