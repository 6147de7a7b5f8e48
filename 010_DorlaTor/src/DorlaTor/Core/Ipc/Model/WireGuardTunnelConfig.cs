namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// WireGuard tunnel settings.
/// </summary>
public class WireGuardTunnelConfig : VpnTunnelConfig
{
    public string PrivateKey { get; set; }

    public string PublicKey { get; set; }

    public string PresharedKey { get; set; }

    public string Endpoint { get; set; }

    /// <summary>
    /// Tunnel address in CIDR form.
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// Comma-separated CIDR list.
    /// </summary>
    public string AllowedIps { get; set; }

    public string Dns { get; set; }
}
