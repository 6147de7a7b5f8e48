/*
 * Serves event-reporting calls that arrive over IPC and reacts to session start. The constructor
 * registers this instance with the call invoker as the IEventReportingSvc handler.
 * ReportYarkonEvent passes each event straight to the reporter and returns an already completed
 * task. When a session is starting, the session info provider's value goes to the reporter;
 * started and ended notifications are ignored.
 */
using System.Threading.Tasks;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.NamedPipesIpc;

namespace EventReporting
{
	public class EventReportingHandler : IEventReportingSvc, ISessionListener
	{
		private readonly IEventReporter eventReporter;

		private readonly ISessionInfoProvider sessionInfoProvider;

		public EventReportingHandler(ISessionInfoProvider sessionInfoProvider, IServerCallInvoker callInvoker, IEventReporter eventReporter)
		{
			this.eventReporter = eventReporter;
			this.sessionInfoProvider = sessionInfoProvider;
			callInvoker.RegisterCallHandler(typeof(IEventReportingSvc), this);
		}

		public Task ReportYarkonEvent(ReportingEvent reportingEvent)
		{
			this.eventReporter.U2S2TGXLWOp(reportingEvent);
			return Task.CompletedTask;
		}

		void ISessionListener.OnSessionStarting(SessionEventArgs e)
		{
			this.eventReporter.GO92Xg06Mj1(this.sessionInfoProvider.Nf42k6tlRgr());
		}

		void ISessionListener.OnSessionStarted(SessionEventArgs e)
		{
		}

		void ISessionListener.OnSessionEnded(SessionEventArgs e)
		{
		}
	}
}
