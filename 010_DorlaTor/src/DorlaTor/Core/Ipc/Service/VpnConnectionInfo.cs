using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Current VPN connection as reported to clients; deconstructs into network, state and private address.
/// </summary>
public record VpnConnectionInfo(string NetworkId, VPNConnectionState ConnectionState, string PrivateIp)
{
    public static VpnConnectionInfo Empty { get; } = new VpnConnectionInfo(null, VPNConnectionState.Disconnected, null);

    /// <summary>
    /// For an object initializer that sets the connection's values by name.
    /// </summary>
    public VpnConnectionInfo() : this(null, VPNConnectionState.Disconnected, null)
    {
    }

    /// <summary>
    /// Time since the connection came up.
    /// </summary>
    public TimeSpan Duration { get; init; }

    public bool IsTrustedNetwork { get; init; }

    public bool IsPublicNetwork { get; init; }

    public bool IsRetriesToPublicNetworkExhausted { get; init; }

    public bool IsUserTriggered { get; init; }

    public bool InitiatedFromTrustedNetwork { get; init; }
}
