namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when the SDP channel state changes.
/// </summary>
public class OnChannelUpdateArgs
{

}
