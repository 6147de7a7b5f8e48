namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Internet reachability of the device as the service sees it.
/// </summary>
public class ConnectivityState
{

}
