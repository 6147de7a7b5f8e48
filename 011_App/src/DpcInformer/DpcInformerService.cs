/*
 * Answers IDpcInformerSvc calls arriving through the IPC invoker, with which it registers itself
 * in the constructor, by keeping a flag for whether the DPC check was done for the user. The flag
 * lives only in this object and starts false.
 */
using System.Threading.Tasks;
using EventReporting;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.NamedPipesIpc;

namespace DpcInformer
{
    public class DpcInformerService: IDpcInformerSvc
    {
        private bool _isDpcCheckPerformedForUser;
        private readonly EventReporterBase _eventReporter;

        public DpcInformerService(IServerCallInvoker serverCallInvoker, YarkonEventReporter eventReporter)
        {
            serverCallInvoker.RegisterCallHandler(typeof(IDpcInformerSvc), this);
            _eventReporter = eventReporter;
        }

        public Task<bool> IsDpcCheckPerformedForUser()
        {
            return Task.FromResult(_isDpcCheckPerformedForUser);
        }

        public Task SetDpcCheckPerformedForUser(bool value)
        {
            _isDpcCheckPerformedForUser = value;
            return Task.CompletedTask;
        }
    }
}
