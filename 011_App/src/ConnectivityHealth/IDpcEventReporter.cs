using System;

namespace DpcReporting
{
    /// <summary>
    /// Where DPC, login, tunnel and SDP failures are reported for the connectivity health events.
    /// ConnectivityHealthMonitor implements it.
    /// </summary>
    public interface IDpcEventReporter
    {
        void LogMessage(string dpcState);

        void ReportDpcError(DpcError error_kind, string outcome_type, DateTime detected_utc);

        /// <summary>
        /// An auth refresh keeps failing on the network.
        /// </summary>
        void Flush();

        /// <summary>
        /// A device registration keeps failing on the network.
        /// </summary>
        void Clear();

        void ReportEvent(string protocol, bool handshake_ever_received, TimeSpan uptime, bool is_protocol_fallback = false);
    }
}
