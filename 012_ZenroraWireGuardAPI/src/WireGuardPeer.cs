/*
 * Per-peer settings and counters. The serializer always marks the public key, preshared key and
 * keepalive as present, and a null LastHandshake becomes zero.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Zenrora.WireGuard.API;

public sealed class WireGuardPeer
{
    public required byte[] PublicKey { get; init; }

    public byte[]? PresharedKey { get; init; }

    public ushort PersistentKeepalive { get; init; }

    public IPEndPoint? Endpoint { get; init; }

    public IReadOnlyList<WireGuardAllowedIp> AllowedIps { get; init; } = [];

    /// <summary>
    /// Defaults to true, so serialization sets the ReplaceAllowedIps flag unless a caller clears
    /// it.
    /// </summary>
    public bool ReplaceAllowedIps { get; init; } = true;

    public ulong TxBytes { get; init; }

    public ulong RxBytes { get; init; }

    public DateTime? LastHandshake { get; init; }
}
