using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;

namespace DorlaTor.Core.Misc.Dns
{
    /// <summary>
    /// Resolves host names by asking DNS servers directly (the given ones, else those the network
    /// adapters are configured with) instead of going through the system resolver and its cache.
    /// </summary>
    public static class CustomDnsClient
    {
        /// <summary>
        /// The A and/or AAAA addresses of the host; empty when no server answered or the name
        /// does not exist. An address literal is returned as it is.
        /// </summary>
        public static List<IPAddress> Resolve(string host, IEnumerable<IPAddress> dnsServers = null, int timeoutMs = 10000,
            bool useTcp = false, bool queryIpv4 = true, bool queryIpv6 = true, bool recursionDesired = true)
        {
            return ResolveAsync(host, dnsServers, timeoutMs, useTcp, queryIpv4, queryIpv6, recursionDesired, CancellationToken.None)
                .GetAwaiter().GetResult();
        }

        public static async Task<List<IPAddress>> ResolveAsync(string host, IEnumerable<IPAddress> dnsServers, int timeoutMs,
            bool useTcp, bool queryIpv4, bool queryIpv6, bool recursionDesired, CancellationToken cancellationToken)
        {
            if (IPAddress.TryParse(host, out var literal))
            {
                return new List<IPAddress> { literal };
            }

            IClientTransport[] transports = useTcp
                ? new IClientTransport[] { new TcpClientTransport() }
                : new IClientTransport[] { new UdpClientTransport(), new TcpClientTransport() };
            var client = new DnsClient(dnsServers ?? DnsClient.GetLocalConfiguredDnsServers(), transports, false, timeoutMs);
            var options = new DnsQueryOptions { IsRecursionDesired = recursionDesired };
            var name = DomainName.Parse(host);
            var addresses = new List<IPAddress>();
            if (queryIpv4)
            {
                var answer = await client.ResolveAsync(name, RecordType.A, RecordClass.INet, options, cancellationToken).ConfigureAwait(false);
                addresses.AddRange(answer?.AnswerRecords.OfType<ARecord>().Select(r => r.Address) ?? Enumerable.Empty<IPAddress>());
            }

            if (queryIpv6)
            {
                var answer = await client.ResolveAsync(name, RecordType.Aaaa, RecordClass.INet, options, cancellationToken).ConfigureAwait(false);
                addresses.AddRange(answer?.AnswerRecords.OfType<AaaaRecord>().Select(r => r.Address) ?? Enumerable.Empty<IPAddress>());
            }

            return addresses;
        }
    }
}
