namespace DorlaTor.Core.EventReporter
{
    /// <summary>
    /// Takes telemetry events to send; the agent's reporter (011) fills in the identity and sends
    /// them to the telemetry backend.
    /// </summary>
    public interface IEventReporter
    {
        void ReportEvent(ReportingEvent eventToReport);
    }
}
