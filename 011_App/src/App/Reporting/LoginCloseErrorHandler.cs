/*
 * Reports an incoming error message as a BI error event and runs the action given at construction
 * for a fixed set of error types. The message is converted to ErrorStateData, and blank texts are
 * replaced by placeholders for the report. The action check comes after tracking, so the error is
 * reported even when the action then runs.
 */
using System;
using System.Collections.Generic;
using Ace;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.EventReporter;
using sdpv2.api;
using sdpv2.api.model;
using sdpv2.api.model.events;

namespace App.Reporting
{
    public class LoginCloseErrorHandler : ErrorHandlerBase
    {
        /// <summary>
        /// Matched exactly and case-sensitively with the default string comparer.
        /// </summary>
        private static readonly HashSet<string> _terminalErrorTypes = new HashSet<string>
        {
            "Invalid Configuration Error",
            "Authentication Error",
            "Channel Error"
        };

        public LoginCloseErrorHandler(ServiceContext context, Action action)
            : base(context, action)
        {
        }

        public override void HandleEvent(JObject message = null)
        {
            // A null message is treated as an empty object, so every field of data keeps its
            // default.
            ErrorStateData data = (message ?? new JObject()).ToObject<ErrorStateData>();

            GetContext().GetBiEventReporter().Track(
                ReportingEvent.BuildSdpv2ErrorEvent(
                    data.error_type.IsNotNullOrEmpty() ? data.error_type : "General Error Type",
                    data.error_description.IsNotNullOrEmpty() ? data.error_description : "Missing error description"
                )
            );

            // Checks the raw error_type, not the placeholder, so a missing type never runs the
            // action.
            if (_terminalErrorTypes.Contains(data.error_type))
            {
                action.Invoke();
            }
        }
    }
}
