using DorlaTor.Core.EventReporter;

namespace EventReporting
{
    /// <summary>
    /// <see cref="DorlaTor.Core.EventReporter.IEventReporter"/> that ignores every event.
    /// </summary>
    internal sealed class NullEventReporter : IEventReporter
    {
        /// <summary>
        /// Deliberately empty: callers can report events without a null check when no real reporter
        /// is wanted.
        /// </summary>
        public void ReportEvent(ReportingEvent eventToReport)
        {
        }
    }
}
