using DorlaTor.Core.EventReporter;
using System.Threading.Tasks;

namespace DorlaTor.Core.InterProcessCommunication
{
    /// <summary>
    /// IPC contract through which the desktop client starts and stops the reporting of its
    /// analytics events by the service, and hands it those events.
    /// </summary>
    public interface ISnowplowSvc
    {
        Task StartReporting();

        Task FlushAndStopReporting();

        Task StopReporting();

        Task ReportEvent(ReportingEvent evt);
    }
}
