/*
 * Sends connection status events through the reporter passed to the constructor, matching each
 * outcome to an earlier attempt. ReportAttempt sets the pending flag and reports the attempt. A
 * success or failure, passed to ReportResult directly or through OnChannelStateChanged, is
 * reported only while that flag is set, and reporting it clears the flag. ResetAttempt clears the
 * flag without reporting anything.
 */
namespace VpnStatusReporting {
	public class ConnectionStatusReporter {

		#region Constructors (1)

		public ConnectionStatusReporter(DorlaTor.Agent.Analytics.YarkonEventReporter reporter) {
			this.eventReporter = reporter;
		}

		#endregion Constructors

		#region Methods (5)

		// Public Methods (5)

		public DorlaTor.Agent.Analytics.YarkonEventReporter GetEventReporter() {
			return this.eventReporter;
		} //End  Method 

		public void ResetAttempt() {
			this.attemptPending = false;
		} //End  Method 

		public void OnChannelStateChanged(sdpv2.api.constants.ChannelState state) {
			// States other than Connected, Disconnected and Error match no case and report
			// nothing.
			switch (state) {
				case sdpv2.api.constants.ChannelState.Connected:
					this.ReportResult("Connection Success");
					break;
				case sdpv2.api.constants.ChannelState.Disconnected:
				case sdpv2.api.constants.ChannelState.Error:
					this.ReportResult("Connection Failure");
					break;
			}
		} //End  Method 

		public void ReportResult(string result) {
			if (result == "Connection Success" || result == "Connection Failure") {
				// For example, two failures after one attempt produce one failure event, because
				// the first clears the flag.
				if (this.attemptPending) {
					this.attemptPending = false;
					this.eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildSdpv2StatusEvent(result));
				}
			}
		} //End  Method 

		public void ReportAttempt(bool flag) {
			this.attemptPending = true;
			this.eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildSdpv2StatusEvent("Connection Attempt", flag));
		} //End  Method 

		#endregion Methods

		#region Fields (2)

		// Private Fields (2)

		private bool attemptPending = false;
		private DorlaTor.Agent.Analytics.YarkonEventReporter eventReporter;

		#endregion Fields
	}
} //End of namespace VpnStatusReporting
