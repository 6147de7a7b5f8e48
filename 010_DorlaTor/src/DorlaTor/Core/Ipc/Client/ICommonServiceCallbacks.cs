namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Callbacks the agent service sends to every connected process.
/// </summary>
public interface ICommonServiceCallbacks
{
    void ServiceStopRequested();
}
