namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// Transport protocol of a filter rule as its IP protocol number; Unspecified matches any.
    /// </summary>
    public enum NfProtocol
    {
        Unspecified = 0,
        Tcp = 6,
        Udp = 17,
    }
}
