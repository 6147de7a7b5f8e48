/*
 * Reports a stuck_connecting event while the VPN is Connecting or Reconnecting and the threshold
 * provider's value is above 90 for each retry. Every other case returns null.
 */
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Vpn;

namespace StuckConnectingDetection
{
    public class StuckConnectingDetector : IConnectionIssueDetector
    {
        private readonly ConnectionStateProvider connectionStateProvider;

        private readonly StuckThresholdProvider thresholdProvider;

        public StuckConnectingDetector(ConnectionStateProvider stateProvider, StuckThresholdProvider stuckThresholdProvider)
        {
            connectionStateProvider = stateProvider;
            thresholdProvider = stuckThresholdProvider;
        }

        public DetectionEvent Detect()
        {
            VPNConnectionState currentConnectionState = connectionStateProvider.CurrentConnectionState;
            if (currentConnectionState == VPNConnectionState.Connecting || currentConnectionState == VPNConnectionState.Reconnecting)
            {
                // Without a value there is nothing to compare, so nothing is reported.
                int? num = thresholdProvider.NpnghWxssH8();
                if (!num.HasValue)
                {
                    return null;
                }
                // A retry count below 1 is raised to 1, so the limit is never under 90. For
                // example, 3 retries give a limit of 270: a value of 271 reports, while 270 does
                // not.
                int num2 = connectionStateProvider.CurrentRetryCount;
                if (num2 < 1)
                {
                    num2 = 1;
                }
                int num3 = 90 * num2;
                if (num.GetValueOrDefault() <= num3)
                {
                    return null;
                }
                DetectionEvent detectionEvent = new DetectionEvent();
                detectionEvent.OEVg9CpwWrH("stuck_connecting");
                detectionEvent.nTgg9He9jJP(ErrorExtractor.Get(HealthError.StuckConnecting));
                // The event carries the observed value itself, not the computed limit.
                detectionEvent.mDIg9QnDCd2(num);
                return detectionEvent;
            }
            return null;
        }
    }
}
