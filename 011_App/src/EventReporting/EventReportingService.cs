/*
 * Forwards event reports received through inter-process calls to an event log, and gives that log
 * an application path when a session is starting. The constructor registers the instance as the
 * call handler for IEventReportingSvc, so incoming calls reach ReportYarkonEvent.
 */
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.NamedPipesIpc;
using System.Threading.Tasks;


namespace EventReporting {
    public class EventReportingService
        : IEventReportingSvc, ISessionListener {
        private readonly EventLog eventLog;

        private readonly AppPathProvider appPathProvider;

        public EventReportingService(AppPathProvider appPathProvider, IServerCallInvoker serverCallInvoker, EventLog eventLog) {
            this.eventLog = eventLog;
            this.appPathProvider = appPathProvider;
            // Registering inside the constructor makes the handler reachable as soon as the object
            // exists.
            serverCallInvoker.RegisterCallHandler(typeof(IEventReportingSvc), this);
        }

        /// <summary>
        /// The log call runs synchronously, and the completed task only satisfies the asynchronous
        /// interface signature.
        /// </summary>
        public Task ReportYarkonEvent(ReportingEvent eventToReport) {
            eventLog.rBBYbYIRo74(eventToReport);
            return Task.CompletedTask;
        }

        #region ISessionListener
        void ISessionListener.OnSessionStarting(SessionEventArgs stage) {
            eventLog.uRkYDaySxDG(appPathProvider.pEsY1ecIW1a());
        }

        /// <summary>
        /// The started and ended session stages need no action here.
        /// </summary>
        void ISessionListener.OnSessionStarted(SessionEventArgs stage) {
        }

        void ISessionListener.OnSessionEnded(SessionEventArgs stage) {
        }

        #endregion
    }
}
