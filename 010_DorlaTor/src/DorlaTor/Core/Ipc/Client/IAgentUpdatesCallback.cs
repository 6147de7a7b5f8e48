namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Callbacks of IAgentUpdatesSvc.
/// </summary>
public interface IAgentUpdatesCallback
{
    void OnDowloadProgress(short progress);
}
