/*
 * Serves osquery posture checks over IPC. The constructor registers this instance as the handler
 * for IOsquerySvc. ProcessDpcBundle runs a DpcOsqueryChecker synchronously and wraps the result in
 * a completed task. A per-instance flag records whether the check was done.
 */
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Osquery;
using System.Threading;
using System.Threading.Tasks;

namespace OsqueryIpc
{
    public class OsqueryService : IOsquerySvc
    {
        private bool dpcCheckPerformed;
        private readonly IEventReporter eventReporter;

        public OsqueryService(IServerCallInvoker callInvoker, IEventReporter eventReporter)
        {
            callInvoker.RegisterCallHandler(typeof(IOsquerySvc), this);
            this.eventReporter = eventReporter;
        }

        public Task<DpcResult> ProcessDpcBundle(string certId)
        {
            return Task.FromResult(RunDpcBundle(certId, null));
        }

        public DpcResult RunDpcBundle(string certId, CancellationTokenSource cancellation)
        {
            // A new checker is built on every call, sharing only the event reporter.
            var processor = new DpcOsqueryChecker(eventReporter);
            return processor.RunPostureCheck(certId);
        }

        public Task<bool> IsDpcCheckPerformedForUser()
        {
            return Task.FromResult(dpcCheckPerformed);
        }

        public Task SetDpcCheckPerformedForUser(bool performed)
        {
            dpcCheckPerformed = performed;
            return Task.CompletedTask;
        }
    }
}
