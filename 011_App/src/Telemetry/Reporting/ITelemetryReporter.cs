/*
 * Reports one event per call, given an IVpnConnection.
 */
using VpnControl;

namespace Telemetry.Reporting;

public interface ITelemetryReporter
{
    void ReportEvent(IVpnConnection connection);
}
