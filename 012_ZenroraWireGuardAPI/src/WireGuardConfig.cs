/*
 * Interface settings sent to and read from the driver; a null key or port leaves its flag bit
 * clear.
 */
using System.Collections.Generic;

namespace Zenrora.WireGuard.API;

public sealed class WireGuardConfig
{
    public byte[]? PrivateKey { get; init; }

    public byte[]? PublicKey { get; init; }

    public ushort? ListenPort { get; init; }

    public bool ReplacePeers { get; init; }

    public IReadOnlyList<WireGuardPeer> Peers { get; init; } = [];
}
