/*
 * Converts the optional JSON data to ErrorStateData and reports an sdpv2 error event through the
 * reporter. A default type and description are used when data or either field is null.
 */
using Newtonsoft.Json.Linq;
using OBtMCeBlAbGXMBZNGUL;
using DorlaTor.Core.EventReporter;
using sdpv2.api.model.events;
using System;

namespace ErrorReporting
{
    public class ErrorStateHandler : StateHandlerBase
    {
        public ErrorStateHandler(SessionContext owner, Action callback) : base(owner, callback)
        {
        }

        public override void HandleErrorState(JObject data = null)
        {
            EventReporter reporter = gdyUqQkDku().KaGUFwwPlo();
            ErrorStateData errorState = ((JToken)data)?.ToObject<ErrorStateData>();
            reporter.iTqnJY5p8O(ReportingEvent.BuildSdpv2ErrorEvent(errorState?.error_type ?? "General Error Type", errorState?.error_description ?? "Missing error description"));
        }
    }
}
