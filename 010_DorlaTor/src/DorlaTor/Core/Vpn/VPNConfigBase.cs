using System.Linq;

namespace DorlaTor.Core.Vpn
{
    /// <summary>
    /// What every tunnel configuration of a network holds: the network, its credentials and its
    /// split-tunnelling lists.
    /// </summary>
    public abstract class VPNConfigBase
    {
        public string NetworkId { get; set; }

        public string NetworkName { get; set; }

        /// <summary>The name the network is shown and logged under.</summary>
        public string DisplayName => NetworkName;

        /// <summary>A public network (gateway) rather than a private (workspace) one.</summary>
        public bool IsPublicNetwork { get; set; }

        /// <summary>The network's domain name: the open request of a public network names it.</summary>
        public string DomainName { get; set; }

        /// <summary>The network resolves names through its own DNS servers.</summary>
        public bool CustomDnsEnabled { get; set; }

        /// <summary>The tunnel user name (the session secret's access key).</summary>
        public string VpnUsername { get; set; }

        /// <summary>The tunnel password (the session secret's secret key).</summary>
        public string VpnPassword { get; set; }

        public bool SplitTunnelingEnabled { get; set; }

        /// <summary>The split-tunnel lists name what stays out of the tunnel, rather than what goes in.</summary>
        public bool SplitTunnelingExclusionMode { get; set; }

        /// <summary>Addresses or subnets the split tunnel applies to.</summary>
        public string[] SplitTunnelingDestinations { get; set; }

        /// <summary>Host names the split tunnel applies to.</summary>
        public string[] SplitTunnelingFQDNs { get; set; }

        /// <summary>Names of the backend-updated object lists the split tunnel applies to.</summary>
        public string[] SplitTunnelingUpdatableObjects { get; set; }

        /// <summary>Subnets excepted from the split tunnel's lists.</summary>
        public string[] SplitTunnelingCidrExceptions { get; set; }

        /// <summary>The tunnel protocol the configuration is for.</summary>
        public virtual DorlaTor.Core.Ipc.Model.ProtocolType Protocol => DorlaTor.Core.Ipc.Model.ProtocolType.None;

        /// <summary>DNS suffixes the network's own DNS servers resolve.</summary>
        public string[] CustomDnsSuffixes { get; set; } = new string[0];

        /// <summary>DNS suffixes of the user's region; they take precedence over the network's own.</summary>
        public string[] CustomDnsSuffixesRegional { get; set; }

        /// <summary>
        /// The running tunnel cannot take the change to <paramref name="other"/>: the network's kind,
        /// domain, DNS or split-tunnel mode differs.
        /// </summary>
        public bool IsReconnectNeeded(VPNConfigBase other)
        {
            return IsPublicNetwork != other.IsPublicNetwork || DomainName != other.DomainName
                || CustomDnsEnabled != other.CustomDnsEnabled || !SameList(CustomDnsSuffixes, other.CustomDnsSuffixes)
                || SplitTunnelingEnabled != other.SplitTunnelingEnabled || SplitTunnelingExclusionMode != other.SplitTunnelingExclusionMode;
        }

        /// <summary>
        /// The split tunnel's lists changed; when no reconnect is needed, refreshing its routes is enough.
        /// </summary>
        public bool IsSplitTunnelRefreshSufficient(VPNConfigBase other)
        {
            return !SameList(SplitTunnelingDestinations, other.SplitTunnelingDestinations) || !SameList(SplitTunnelingFQDNs, other.SplitTunnelingFQDNs)
                || !SameList(SplitTunnelingUpdatableObjects, other.SplitTunnelingUpdatableObjects) || !SameList(SplitTunnelingCidrExceptions, other.SplitTunnelingCidrExceptions);
        }

        private static bool SameList(string[] a, string[] b)
        {
            return (a ?? new string[0]).SequenceEqual(b ?? new string[0]);
        }

        public bool HasSplitTunnelingSettings()
        {
            return SplitTunnelingDestinations?.Length > 0 || SplitTunnelingFQDNs?.Length > 0 || SplitTunnelingUpdatableObjects?.Length > 0;
        }
    }
}
