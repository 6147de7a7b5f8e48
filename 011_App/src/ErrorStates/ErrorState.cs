/*
 * Reports error payloads to the event log and treats three error types as fatal. HandleError reads
 * the JSON into ErrorStateData and sends an error event. It invokes xV3JM41ZLL only when the raw
 * error type is in FatalErrorTypes.
 */
namespace ErrorStates
{
	using DorlaTor.Core.EventReporter;
	using Newtonsoft.Json.Linq;
	using Ace;
	using System;
	using System.Collections.Generic;
	using sdpv2.api.model.events;
	using Dependencies;

	public class ErrorState : ConnectionStateBase
	{
		private static readonly HashSet<string> FatalErrorTypes = new HashSet<string>
		{
			"Invalid Configuration Error",
			"Authentication Error",
			"Channel Error"
		};
		
		public ErrorState(ServiceDependencies dependencies, Action onSuccess)
			: base(dependencies, onSuccess)
		{
		}

		/// <summary>
		/// A missing payload is reported with the defaults. Defaults fill empty fields for the
		/// report only.
		/// </summary>
		public override void HandleError(JObject? payload = null)
		{
			EventLog eventLog = QnpJStIp6q().GetEventReporter();

			var data = payload?.ToObject<ErrorStateData>() ?? new ErrorStateData();

			eventLog.rBBYbYIRo74(ReportingEvent.BuildSdpv2ErrorEvent(
				data.error_type.IsNotNullOrEmpty() ? data.error_type : "General Error Type",
				data.error_description.IsNotNullOrEmpty() ? data.error_description : "Missing error description"));

			// The check uses the raw value, not the reported default, so a missing type is never
			// fatal. Matching is case-sensitive: "Channel Error" triggers the invoke, but "channel
			// error" is only reported.
			if (FatalErrorTypes.Contains(data.error_type))
			{
				xV3JM41ZLL.Invoke();
			}
		}
	}
}
