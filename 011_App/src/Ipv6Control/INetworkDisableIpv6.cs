using DorlaTor.Core;

namespace Ipv6Control
{
    /// <summary>
    /// Turns IPv6 off on one network adapter.
    /// </summary>
    public interface INetworkDisableIpv6
    {
        void DisableIpv6(INetworkAdapter adapter);
    }
}
