using System;

namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// The groups of driver rules that are in force; each set flag adds its group's rules to the
    /// rule list given to the driver.
    /// </summary>
    [Flags]
    public enum NetfilterRulesFlags
    {
        None = 0,
        Dns = 1,
        DHCP = 2,
        HostFirewall = 4,
        AgentProcessesBypass = 8,
        SWGHttp = 16,
        SWGDns = 32,
        WireguardBypass = 64,
        OpenVPNBypass = 128,
        QUIC = 256,
    }
}
