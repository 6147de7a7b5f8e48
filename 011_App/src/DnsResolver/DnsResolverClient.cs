/*
 * Resolves a host name to IPv4 addresses by querying each configured DNS server over UDP in turn.
 * It returns the A records from the first response without an error, or an empty array if every
 * server reports one. The server list has nulls filtered out and must keep at least one entry,
 * both in the constructor and when replaced through DnsServers.
 */
using System;
using System.Linq;
using System.Net;
using Heijden.DNS;
using NLog;

namespace DnsResolver
{
    public class DnsResolverClient
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private IPAddress[] _dnsServerIps;

        public DnsResolverClient(params IPAddress[] dnsServerIps)
        {
            _dnsServerIps = CorrectDnsServerIpsArray(dnsServerIps);
        }

        public IPAddress[] DnsServers
        {
            get { return _dnsServerIps; }
            set { _dnsServerIps = CorrectDnsServerIpsArray(value); }
        }

        public IPAddress[] ResolveDomain(string hostName)
        {
            // Each server gets one attempt, and the array order is the fallback order.
            for (int attemptCount = 0; attemptCount < _dnsServerIps.Length; attemptCount++)
            {
                // A fresh resolver is created per server, with caching off so every call goes to
                // the network.
                var dnsResolver = new Heijden.DNS.Resolver(_dnsServerIps[attemptCount], 53)
                {
                    Recursion = true,
                    UseCache = false,
                    TimeOut = 4,
                    Retries = 10,
                    TransportType = TransportType.Udp
                };

                Response response = dnsResolver.Query(hostName, QType.A, QClass.IN);

                if (!string.IsNullOrWhiteSpace(response.Error))
                {
                    // Only the last server's failure is logged as Error. The index is zero-based,
                    // so with 3 servers the last one is logged as "2 of 3".
                    var logLevel = attemptCount == (_dnsServerIps.Length - 1) ? LogLevel.Error : LogLevel.Warn;
                    Logger.Log(logLevel,
                        $"Domain name resolution failure. DNS server ({attemptCount} of {_dnsServerIps.Length}): {_dnsServerIps[attemptCount]}, Domain name: {hostName}. Error: {response.Error}");
                    continue;
                }

                // Only A-type answers are kept. An error-free response with no A records returns
                // an empty array without trying the next server.
                var aRecords = response.Answers.Where(a => a.Type == Heijden.DNS.Type.A).Select(a => IPAddress.Parse(a.RECORD.ToString())).ToArray();

                Logger.Info($"Domain name resolution success. DNS server: {_dnsServerIps[attemptCount]}, Domain name: {hostName}, IP addresses: {string.Join(", ", aRecords.Select(ip => ip.ToString()))}");

                return aRecords;
            }

            return new IPAddress[]{};
        }

        private static IPAddress[] CorrectDnsServerIpsArray(IPAddress[] dnsServerIps)
        {
            var correctDnsServerIpsArray = dnsServerIps.Where(ip => ip != null).ToArray();
            if (correctDnsServerIpsArray == null || correctDnsServerIpsArray.Length == 0)
            {
                // Thrown also when a non-null array holds only nulls; a null array itself makes
                // Where throw first.
                throw new ArgumentNullException("No dns server ips to resolve domain names to IPs", nameof(dnsServerIps));
            }
            return correctDnsServerIpsArray;
        }
    }
}
