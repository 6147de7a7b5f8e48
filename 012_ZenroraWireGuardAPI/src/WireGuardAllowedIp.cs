/*
 * One allowed-IP entry, an address and prefix length, serialized as a 24-byte record.
 */
using System.Net;

namespace Zenrora.WireGuard.API;

public sealed class WireGuardAllowedIp
{
    public required IPAddress Address { get; init; }
    public required byte Cidr { get; init; }
}
