namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when the device posture check finishes.
/// </summary>
public class OnSecurityCheckCompletedArgs
{

}
