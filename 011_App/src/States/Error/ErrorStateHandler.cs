#pragma warning disable MD002
using System;
using Ace;
using ErrorResponseFields;

namespace StateHandlers.Error
{
    public class ErrorStateHandler : StateHandlers.Base.StateHandlerBase
    {
        public ErrorStateHandler(Sessions.Context.SessionContext serviceRegistry, Action onConnectedCallback) : base(serviceRegistry, onConnectedCallback){}

        /// <summary>
        /// Always reports an error event. The fallback texts stand in when the type or description
        /// is null or empty.
        /// </summary>
        public override void Write(Newtonsoft.Json.Linq.JObject data = null)
        {
            var eventReporter = Context.GetReporter();
            var errorType = ErrorFieldReader.GetErrorType(data);
            var description = ErrorFieldReader.GetErrorDescription(data);
            eventReporter.ReportEvent(
                DorlaTor.Core.EventReporter.ReportingEvent.BuildSdpv2ErrorEvent(
                    errorType.IsNotNullOrEmpty() ? errorType : "General Error Type",
                    description.IsNotNullOrEmpty() ? description : "Missing error description"));
            // Severity is looked up from the raw errorType, not from the fallback text.
            var severity = sdpv2.api.constants.ErrorTypes.SeverityOf(errorType);
            // Only these two severities (the ones that end retrying) signal completion. Every other
            // error is reported but leaves the callback uninvoked.
            if (severity == sdpv2.api.constants.ErrorSeverity.Fatal ||
                severity == sdpv2.api.constants.ErrorSeverity.Config)
            {
                // Notify the callback if the error is critical
                completed.Invoke();
            }
        }
    }
}
