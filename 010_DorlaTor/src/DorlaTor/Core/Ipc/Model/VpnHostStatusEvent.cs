using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Tunnel status reported by the tunnel host to the agent service.
/// </summary>
public class VpnHostStatusEvent
{
    public ProtocolType Protocol { get; set; }

    public VPNConnectionState State { get; set; }

    public ConnectionErrorType? Error { get; set; }

    public bool Recoverable { get; set; }

    public DateTime? LastHandshakeTime { get; set; }

    public ulong AdapterLuid { get; set; }

    public long? TunnelInstanceId { get; set; }
}
