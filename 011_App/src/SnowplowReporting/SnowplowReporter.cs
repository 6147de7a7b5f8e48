/*
 * Passes reporting requests received over IPC, and session start and end events, on to the static
 * Telemetry API. The constructor registers the instance as the ISnowplowSvc call handler, so IPC
 * calls for that interface reach these methods. When a session starts, the user profile from
 * connection settings is attached to telemetry. When it ends, the profile is cleared with null.
 */
using System.Threading.Tasks;
using Identity;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Snowplow;
using SnowplowEvent = DorlaTor.Core.EventReporter.ReportingEvent; // the event reported under its older name

namespace SnowplowReporting
{
    public class SnowplowReporter :  ISnowplowSvc, ISessionEventSink
    {
        private readonly ConnectionSettingsService _connectionSettings;

        public SnowplowReporter(ConnectionSettingsService connectionSettings, IServerCallInvoker server)
        {
            _connectionSettings = connectionSettings;
            // Registration runs only when the container first constructs the reporter.
            server.RegisterCallHandler(typeof(ISnowplowSvc),this);
        }

        void ISessionEventSink.OnSessionStarted(Session session)
        {
            Telemetry.SetUserProfile(_connectionSettings.GetUserProfile());
        }

        void ISessionEventSink.OnSessionEnded(Session session)
        {
            Telemetry.SetUserProfile(null);
        }

        public async Task StartReporting()
        {
            Telemetry.Start();
        }

        public async Task FlushAndStopReporting()
        {
            Telemetry.Stop();
        }

        public async Task StopReporting()
        {
            Telemetry.Stop();
        }

        public async Task ReportEvent(SnowplowEvent evt)
        {
            Telemetry.ReportEvent(evt);
        }
    }
}
