using DorlaTor.Core.Ipc.Service;

namespace UiSessions
{
    /// <summary>
    /// The UI hub as the service host holds it; UiSessionManager implements it beside the
    /// ISvcToUiHub the UI calls over the pipe.
    /// </summary>
    public interface ISvcToUiHubEx : ISvcToUiHub
    {
    }
}
