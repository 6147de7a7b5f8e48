namespace DiagnosticsSection
{
    /// <summary>
    /// Values are explicit, so if they are stored or sent they must not be renumbered; new ones go
    /// at the end.
    /// </summary>
    public enum DiagnosticsCategory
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
        FireFly = 17
    }
}
