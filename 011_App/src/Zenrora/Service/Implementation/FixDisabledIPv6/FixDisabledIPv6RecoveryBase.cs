namespace Zenrora.Service.Implementation.FixDisabledIPv6
{
    /// <summary>
    /// Base of the controllers that turn IPv6 off on an adapter and restore it afterwards
    /// (Ipv6Management.Ipv6NicController); its users call no member of it.
    /// </summary>
    public abstract class FixDisabledIPv6RecoveryBase
    {
    }
}
