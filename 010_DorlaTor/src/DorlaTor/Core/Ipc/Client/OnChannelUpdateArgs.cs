using DorlaTor.Core.Sdp.Models;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when the SDP channel state changes.
/// </summary>
public record OnChannelUpdateArgs(UserState userState, string planId);
