/*
 * Resolves a domain name to IPv4 addresses by querying a list of DNS servers in order over UDP
 * port 53. It returns the A records from the first server whose response carries no error. The
 * server list passes through ValidateDnsServers both at construction and when it is replaced, so
 * null entries are dropped and an empty list is rejected. If every server reports an error, an
 * empty array is returned.
 */
using System;
using System.Linq;
using System.Net;

namespace DnsResolution
{
    using Heijden.DNS;
    using NLog;

    public class DnsResolver
    {
        private static readonly Logger logger;
        /// <summary>
        /// Holds only non-null addresses and is never empty, because both the constructor and
        /// SetDnsServers assign it through ValidateDnsServers.
        /// </summary>
        private IPAddress[] dnsServers;

        public DnsResolver(params IPAddress[] dnsServerIps)
        {
            dnsServers = ValidateDnsServers(dnsServerIps);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public IPAddress[] GetDnsServers()
        {
            return dnsServers;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetDnsServers(IPAddress[] value)
        {
            dnsServers = ValidateDnsServers(value);
        }

        public IPAddress[] ResolveDomain(string domain)
        {
            for (var i = 0; i < dnsServers.Length; i++)
            {
                // A new resolver is built for each server with caching turned off, so earlier
                // answers are not reused between calls.
                var response = new Resolver(dnsServers[i], 53) 
                {
                    Recursion = true,
                    UseCache = false,
                    TimeOut = 4,
                    Retries = 10,
                    TransportType = TransportType.Udp
                }.Query(domain, QType.A, QClass.IN);

                if (!string.IsNullOrWhiteSpace(response.Error))
                {
                    // With three servers, failures at i = 0 and i = 1 log warnings and a failure
                    // at i = 2 logs an error; the message shows the zero-based index, so the last
                    // server reads "2 of 3".
                    var logLevel = i == dnsServers.Length - 1 ? LogLevel.Error : LogLevel.Warn;
                    logger.Log(logLevel, $"Domain name resolution failure. DNS server ({i} of {dnsServers.Length}): {dnsServers[i]}, Domain name: {domain}. Error: " + response.Error);
                    continue;
                }

                // A response with no error but no A records gives an empty array and ends the loop
                // without trying the remaining servers.
                var addresses = response
                    .Answers
                    .Where(a => a.Type == Type.A)
                    .Select(a => IPAddress.Parse(a.RECORD.ToString()))
                    .ToArray();
                logger.Info($"Domain name resolution success. DNS server: {dnsServers[i]}, Domain name: {domain}, IP addresses: {string.Join(", ", addresses.Select(ip => ip.ToString()))}");
                return addresses;
            }
            return new IPAddress[0];
        }

        private static IPAddress[] ValidateDnsServers(IPAddress[] dnsServerIps)
        {
            // Null entries are removed; if none remain, the constructor or setter throws instead
            // of storing an empty list.
            var validServers = dnsServerIps.Where(ip => ip != null).ToArray();
            if (validServers == null || validServers.Length == 0)
                throw new ArgumentNullException("dnsServerIps", "No dns server ips to resolve domain names to IPs");
            return validServers;
        }

        static DnsResolver()
        {
            logger = LogManager.GetCurrentClassLogger();
        }
    }
}
