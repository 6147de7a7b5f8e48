namespace DorlaTor.Core.Vpn;

/// <summary>
/// A state change raised by a tunnel protocol.
/// </summary>
public class StatusEvent
{
    public VpnState State { get; init; }

    public ConnectionErrorType? Error { get; init; }

    public bool Recoverable { get; init; }

    public DateTime? LastHandshakeTime { get; init; }

    public string AdapterName { get; init; }

    public ulong AdapterLuid { get; init; }

    public long? TunnelInstanceId { get; init; }
}
