/*
 * Enumerates categories of diagnostic data, among them logs, dump files, policies, network
 * details, event logs and process lists, numbered explicitly and consecutively from 0 to 18.
 */
namespace DiagnosticsCollection
{
    public enum DiagnosticCategory
    {
        ApplicationLogs = 0,
        ServiceLogs = 1,
        ServiceDumpFiles = 2,
        GroupPolicies = 3,
        AppSettings = 4,
        IpConfiguration = 5,
        Routes = 6,
        PingDetails = 7,
        TcpPorts = 8,
        SpeedTest = 9,
        PowerSettings = 10,
        ApplicationEventLog = 11,
        SystemEventLog = 12,
        ServicesAndDrivers = 13,
        OsUpdates = 14,
        Processes = 15,
        WireguardLogs = 16,
        FireFly = 17,
        CommonAppLogs = 18,
    }
}
