namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A network's IKEv2 tunnel configuration, dialled through a Windows VPN entry.
    /// </summary>
    public class RasVPNConfig : VPNConfigBase
    {
        /// <summary>The name the Windows VPN entry is made under.</summary>
        public string Name { get; set; }

        public bool Ikev2SplitTunnelingEnabled { get; set; }

        /// <summary>Subnets routed through the tunnel when split tunnelling is on.</summary>
        public string[] Ikev2TunnelDestinations { get; set; }
    }
}
