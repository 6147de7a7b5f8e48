/*
 * Reports whether a host resolves through CustomDnsClient within a timeout; a null or empty
 * address list counts as not resolvable.
 */
using System.Collections.Generic;
using System.Net;
using DorlaTor.Core.Misc.Dns;

namespace DnsProbes;

public class DnsNameProbe : DnsProbeContracts.DnsResolver
{
    public bool HasResolvableAddress(string host, int timeoutMs)
    {
        List<IPAddress> result = CustomDnsClient.Resolve(host, null, timeoutMs, true, true, false, true);

        return result is { Count: > 0 };
    }
}
