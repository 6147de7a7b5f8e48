namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// VPN protocol chosen by the user or used by a tunnel.
/// </summary>
public enum ProtocolType
{
    None = 0,
    Auto,
    WireGuard,
    OpenVPN,
    Ikev2,
    MsSstp,
    OpenVpnOverUdp
}
