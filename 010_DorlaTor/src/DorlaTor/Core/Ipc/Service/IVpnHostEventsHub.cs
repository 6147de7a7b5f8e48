using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Events the tunnel host reports back to the agent service.
/// </summary>
public interface IVpnHostEventsHub
{
    void ReportEvent(VpnHostStatusEvent statusEvent);
}
