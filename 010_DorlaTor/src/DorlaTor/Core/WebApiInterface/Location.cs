using DorlaTor.Core.WebApiInterface.Tunnels;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A network (location) the user may connect to, as the web API lists it, with its tunnel
    /// configurations.
    /// </summary>
    public class Location
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>Object id of the flag image in the web API's storage.</summary>
        public string FlagObjId { get; set; }

        /// <summary>Address of the flag image.</summary>
        public string FlagImage { get; set; }

        /// <summary>A private (workspace) network rather than a public gateway.</summary>
        public bool IsPrivate { get; set; }

        public bool SplitTunnelingEnabled { get; set; }

        public bool PrivateDNSEnabled { get; set; }

        public bool DnsFilteringEnabled { get; set; }

        public OpenVPNConfig OpenVPNConfig { get; set; }

        public WireGuardConfig WireGuardConfig { get; set; }

        /// <summary>The location's configuration for a protocol; null for one it has none for.</summary>
        public VPNConfigBase GetConfig(DorlaTor.Core.Ipc.Model.ProtocolType protocol)
        {
            switch (protocol)
            {
                case DorlaTor.Core.Ipc.Model.ProtocolType.WireGuard:
                    return WireGuardConfig;
                case DorlaTor.Core.Ipc.Model.ProtocolType.OpenVPN:
                case DorlaTor.Core.Ipc.Model.ProtocolType.OpenVpnOverUdp:
                    return OpenVPNConfig;
                default:
                    return null;
            }
        }
    }
}
