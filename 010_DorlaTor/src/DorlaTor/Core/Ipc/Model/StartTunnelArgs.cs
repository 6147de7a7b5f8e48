namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Arguments of IVpnHostSvc.StartTunnel.
/// </summary>
public class StartTunnelArgs
{
    public ProtocolType Protocol { get; set; }

    public VpnTunnelConfig Config { get; set; }

    /// <summary>
    /// Echoed in every status event of this attempt, so the caller can drop reports of an older one.
    /// </summary>
    public long? TunnelInstanceId { get; set; }
}
