namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// Why connecting through the SDP failed, as reported to analytics.
    /// </summary>
    public enum SdpError
    {
        Unknown,
        connection_failed,
        ConnectionTimeout,
        no_openvpn_binary,
        no_pptp_binary,
        no_wireguard_binary,
    }
}
