namespace DorlaTor.Enums
{
    /// <summary>How the selected network's tunnel splits traffic.</summary>
    public enum SplitMode
    {
        /// <summary>No split tunnelling: all traffic goes through the tunnel.</summary>
        Disabled,

        /// <summary>The listed destinations go outside the tunnel (exclusion list).</summary>
        Outside,

        /// <summary>Only the listed destinations go through the tunnel (inclusion list).</summary>
        ThroughVpn
    }
}
