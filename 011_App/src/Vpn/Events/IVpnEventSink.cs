/*
 * Defines the receiver for VPN connection events: state changes with error types, connection
 * attempts with outcome and duration, server selection and naming, disconnect and reconnect
 * notices, and timestamped errors.
 */
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Vpn;
using System;

namespace Vpn.Events
{
    public interface IVpnEventSink
    {
        void OnConnectionStateChanged(ConnectionErrorType errorType, VPNConnectionState connectionState);
        /// <summary>
        /// Callers that omit isReconnect report the attempt as not a reconnect.
        /// </summary>
        void ReportConnectionAttempt(string server, bool succeeded, TimeSpan duration, bool isReconnect = false);
        void ReportServerSelection(string networkId, string region, string serverName, string address);
        void NotifyDisconnected();
        void NotifyReconnecting();
        void ReportServerName(string serverName);
        void ReportError(DpcError error, string message, DateTime timestamp);
    }
}
