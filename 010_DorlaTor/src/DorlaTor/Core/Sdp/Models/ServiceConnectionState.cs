namespace DorlaTor.Core.Sdp.Models;

/// <summary>
/// State of a connection to an SDP service, as the service reports it to its clients.
/// </summary>
public class ServiceConnectionState
{
}
