/*
 * Turns an error state payload into a reported SDPv2 error event. For a fixed set of error types
 * it also invokes the callback supplied at construction. A missing payload, or one with an empty
 * type or description, still produces an event with fallback texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ace;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Log;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.SwgAlwaysOn.Exceptions;
using sdpv2.api.model.events;

namespace App.Reporting
{
    public class ErrorStateReporter : StateHandlerBase
    {
        /// <summary>
        /// Error types that trigger OnError, matched exactly and case-sensitively. Any other type
        /// is only reported.
        /// </summary>
        private static readonly HashSet<string> FatalErrorTypes = new(new[]
        {
            "Invalid Configuration Error",
            "Authentication Error",
            "Channel Error"
        });

        public ErrorStateReporter(SwgStateContext context, Action onError) : base(context, onError)
        {
        }

        public override void HandleError(JObject jo = null)
        {
            ClientAgent reporter = GetContext().GetClientAgent();
            // A missing error object is reported with the default texts below.
            var restHandshakeError = ((JToken)jo)?.ToObject<ErrorStateData>() ?? new ErrorStateData();

            reporter.SendEvent(
                ReportingEvent.BuildSdpv2ErrorEvent(
                    restHandshakeError.error_type.IsNotNullOrEmpty() ? restHandshakeError.error_type : "General Error Type",
                    restHandshakeError.error_description.IsNotNullOrEmpty() ? restHandshakeError.error_description : "Missing error description")
            );

            // This checks the raw error_type, not the fallback text, so a missing type is reported
            // but never triggers OnError.
            if (FatalErrorTypes.Contains(restHandshakeError.error_type))
            {
                OnError.Invoke();
            }
        }
    }
}
