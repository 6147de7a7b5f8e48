/*
 * Numbers the categories of diagnostic data, from application and service logs to system state
 * such as routes, ports and event logs; values run 0 to 16.
 */
namespace App.Diagnostics
{
    public enum LogCategory
    {
        ApplicationLogs = 0,

        ServiceLogs = 1,

        GroupPolicies = 2,

        AppSettings = 3,

        IpConfiguration = 4,

        Routes = 5,

        PingDetails = 6,

        TcpPorts = 7,

        SpeedTest = 8,

        PowerSettings = 9,

        ApplicationEventLog = 10,

        SystemEventLog = 11,

        ServicesAndDrivers = 12,

        OsUpdates = 13,

        Processes = 14,

        WireguardLogs = 15,

        FireFly = 16
    }
}
