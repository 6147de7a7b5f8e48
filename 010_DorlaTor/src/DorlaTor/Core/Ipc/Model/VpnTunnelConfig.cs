namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Tunnel settings handed to the tunnel host; each protocol carries its own subclass.
/// </summary>
public class VpnTunnelConfig
{

}
