using DorlaTor.Core;

namespace Ipv6Control;

/// <summary>
/// Unbinds IPv6 from one adapter and binds it back; the VPN connection keeps one for the physical
/// adapter and one for the VPN adapter.
/// </summary>
public interface IIpv6Controller
{
    void DisableIpv6(INetworkAdapter a);

    void ReenableIpv6();
}
