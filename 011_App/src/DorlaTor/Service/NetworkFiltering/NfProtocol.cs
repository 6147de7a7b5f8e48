namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// The IP protocol a filter rule applies to, by its protocol number (as the driver's rule and
    /// the WFP module take it). Unspecified matches every protocol.
    /// </summary>
    public enum NfProtocol
    {
        Unspecified = 0,
        Tcp = 6,
        Udp = 17,
    }
}
