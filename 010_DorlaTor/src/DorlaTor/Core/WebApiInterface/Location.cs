namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A network (VPN location) the user may connect to, as listed in VpnNetworks.
    /// </summary>
    public class Location
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// A private network of the tenant, as opposed to a public one.
        /// </summary>
        public bool IsPrivate { get; set; }

        public bool PrivateDNSEnabled { get; set; }

        public bool DnsFilteringEnabled { get; set; }

        public bool SplitTunnelingEnabled { get; set; }
    }
}
