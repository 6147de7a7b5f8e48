namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Details of the current connection shown on the statistics screen.
/// </summary>
public class ConnectionDetails
{

}
