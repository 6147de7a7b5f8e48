using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Session of a client with the agent service.
/// </summary>
public interface ISvcToUiHub
{
    /// <summary>
    /// Registers the calling client for ISvcToUiCallbacks.
    /// </summary>
    Task SetCallback();

    Task OnUiExit();

    Task BreakPipe();

    Task UpdateEnvironment(string environment);
}
