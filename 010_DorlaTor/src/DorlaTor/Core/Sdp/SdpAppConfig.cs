namespace DorlaTor.Core.Sdp;

/// <summary>
/// Application settings the service received over the SDP channel and forwards to the clients.
/// </summary>
public class SdpAppConfig
{

}
