namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// The address family a filter rule applies to, with the values of
    /// System.Net.Sockets.AddressFamily (the rule store compares the two as integers).
    /// Unspecified matches both families.
    /// </summary>
    public enum NfAddressFamily
    {
        Unspecified = 0,
        InterNetwork = 2,
        InterNetworkV6 = 23,
    }
}
