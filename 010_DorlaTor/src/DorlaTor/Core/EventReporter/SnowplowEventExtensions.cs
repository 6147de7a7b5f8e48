using System;

namespace DorlaTor.Core.EventReporter
{
    /// <summary>
    /// Adds values to an event as it is built: <c>ReportingEvent.BuildEvent(...).WithError(...)</c>.
    /// Each returns the same event.
    /// </summary>
    public static class SnowplowEventExtensions
    {
        public static ReportingEvent WithContextParam(this ReportingEvent reportingEvent, string key, object value)
        {
            reportingEvent.Context[key] = value;
            return reportingEvent;
        }

        public static ReportingEvent WithError(this ReportingEvent reportingEvent, string errorCode, string errorMessage)
        {
            return reportingEvent
                .WithContextParam("error_code", errorCode)
                .WithContextParam("error_message", errorMessage);
        }

        public static ReportingEvent WithErrorAndCallStack(this ReportingEvent reportingEvent, string errorCode, string errorMessage, string callStack, string errorType = null)
        {
            reportingEvent.WithError(errorCode, errorMessage).WithContextParam("call_stack", callStack);
            return errorType == null ? reportingEvent : reportingEvent.WithContextParam("error_type", errorType);
        }

        public static ReportingEvent WithException(this ReportingEvent reportingEvent, Exception exception, string errorCode, string errorType = null)
        {
            return reportingEvent.WithErrorAndCallStack(errorCode, exception?.Message, exception?.StackTrace, errorType);
        }

        public static ReportingEvent WithServiceId(this ReportingEvent reportingEvent, object serviceId)
        {
            reportingEvent.ServiceId = serviceId?.ToString();
            return reportingEvent;
        }

        public static ReportingEvent WithLabel(this ReportingEvent reportingEvent, string label)
        {
            reportingEvent.EventLabel = label;
            return reportingEvent;
        }
    }
}
