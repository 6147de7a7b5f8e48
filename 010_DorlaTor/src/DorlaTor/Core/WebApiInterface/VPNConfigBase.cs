namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// What every tunnel configuration of a location holds: its split-tunnelling lists.
    /// </summary>
    public abstract class VPNConfigBase
    {
        /// <summary>Addresses or subnets the split tunnel applies to.</summary>
        public string[] SplitTunnelingDestinations { get; set; }

        /// <summary>Host names the split tunnel applies to.</summary>
        public string[] SplitTunnelingFQDNs { get; set; }

        /// <summary>Names of the backend-updated object lists the split tunnel applies to.</summary>
        public string[] SplitTunnelingUpdatableObjects { get; set; }

        /// <summary>
        /// The lists name what bypasses the tunnel (exclusion) rather than what goes through it.
        /// </summary>
        public bool SplitTunnelingExclusionMode { get; set; }

        /// <summary>True when any of the split-tunnelling lists has an entry.</summary>
        public bool HasSplitTunnelingSettings()
        {
            return SplitTunnelingDestinations?.Length > 0 || SplitTunnelingFQDNs?.Length > 0 || SplitTunnelingUpdatableObjects?.Length > 0;
        }
    }
}
