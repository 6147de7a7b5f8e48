namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The VPN connection state that VpnClientApi.IVpnConnectionService reports (ConnectionState), in
/// the lower-case spelling its callers compare against.
/// </summary>
public enum ConnectionStates
{
    disconnected,
    connecting,
    connected,
    disconnecting
}
