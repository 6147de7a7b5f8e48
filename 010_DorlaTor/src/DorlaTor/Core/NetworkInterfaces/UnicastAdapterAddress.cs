using System.Net;

namespace DorlaTor.Core
{
    /// <summary>An address of an adapter with its mask (IPv4) and prefix length.</summary>
    public class UnicastAdapterAddress
    {
        public UnicastAdapterAddress(IPAddress address, IPAddress ipv4Mask, int prefixLength)
        {
            Address = address;
            IPv4Mask = ipv4Mask;
            PrefixLength = prefixLength;
        }

        public IPAddress Address { get; }

        public IPAddress IPv4Mask { get; }

        public int PrefixLength { get; }
    }
}
