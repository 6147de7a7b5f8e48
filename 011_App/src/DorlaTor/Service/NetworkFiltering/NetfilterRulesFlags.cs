using System;

namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// The groups of driver rules the rule manager has applied; each flag stands for one group.
    /// </summary>
    [Flags]
    public enum NetfilterRulesFlags
    {
        None = 0,
        Dns = 1 << 0,
        DHCP = 1 << 1,
        QUIC = 1 << 2,
        SWGDns = 1 << 3,
        SWGHttp = 1 << 4,
        WireguardBypass = 1 << 5,
        OpenVPNBypass = 1 << 6,
        HostFirewall = 1 << 7,
        AgentProcessesBypass = 1 << 8,
    }
}
