namespace Ipv6Control
{
    /// <summary>
    /// Turns IPv6 off on an adapter and back on for the adapter it last turned off.
    /// </summary>
    public interface IIpv6Controller : INetworkDisableIpv6
    {
        void ReenableIpv6();
    }
}
