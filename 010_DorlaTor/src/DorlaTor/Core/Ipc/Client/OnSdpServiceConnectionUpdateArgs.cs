using DorlaTor.Core.Sdp.Models;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when the state of an SDP service connection changes.
/// </summary>
public class OnSdpServiceConnectionUpdateArgs
{
    public ServiceConnectionState sdpServiceConnectionState { get; set; }
}
