using DorlaTor.Core.Sdp.Models;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when the state of an SDP service connection changes.
/// </summary>
public record OnSdpServiceConnectionUpdateArgs(ServiceConnectionState sdpServiceConnectionState, bool isSdpRestoring);
