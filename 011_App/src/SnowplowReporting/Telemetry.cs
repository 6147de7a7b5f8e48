using DorlaTor.Core.EventReporter;
using EventReporting;

namespace SnowplowReporting
{
    /// <summary>
    /// The desktop client's analytics reporting through the service (SnowplowReporter): events are
    /// handed to the agent's event reporter between Start and Stop; before Start and after Stop
    /// they are dropped. The reporter itself is started and stopped with the service.
    /// </summary>
    public static class Telemetry
    {
        private static EventReporterBase reporter;
        private static volatile bool started;

        /// <summary>The agent's event reporter, which the events and the user profile go to.</summary>
        public static void Use(EventReporterBase eventReporter) => reporter = eventReporter;

        public static void Start() => started = true;

        public static void Stop() => started = false;

        public static void ReportEvent(ReportingEvent evt)
        {
            if (started)
            {
                reporter.ReportEvent(evt);
            }
        }

        public static void SetUserProfile(UserProfile profile) => reporter.SetUserProfile(profile);
    }
}
