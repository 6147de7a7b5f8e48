using DorlaTor.Core.EventReporter;
using System.Threading.Tasks;

namespace DorlaTor.Core.InterProcessCommunication
{
    /// <summary>
    /// IPC contract through which the desktop client hands analytics events to the service, which
    /// reports them.
    /// </summary>
    public interface IEventReportingSvc
    {
        Task ReportYarkonEvent(ReportingEvent evt);
    }
}
