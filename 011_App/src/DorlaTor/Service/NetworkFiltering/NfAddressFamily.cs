namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// Address family of a filter rule, with the values of System.Net.Sockets.AddressFamily so
    /// the two convert by cast.
    /// </summary>
    public enum NfAddressFamily
    {
        Unspecified = 0,
        InterNetwork = 2,
        InterNetworkV6 = 23,

        // The same value under the other name a caller uses.
        None = Unspecified,
    }
}
