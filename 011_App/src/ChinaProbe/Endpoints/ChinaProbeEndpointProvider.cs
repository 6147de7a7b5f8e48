/*
 * Reads a semicolon-separated setting of ip:port/path entries and turns the accepted ones into
 * ProbeEndpoint objects, keeping configuration order. GetEndpoints splits and trims the entries.
 * ValidateEndpoint cuts each entry into address, port and path and builds the endpoint, and
 * ValidateAddress checks the address. A rejected or duplicate entry is logged as a warning and
 * skipped, so one bad entry never drops the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Networking;
using NLog;
using ProbeEndpoints;
using DorlaTor.Core;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace ChinaProbe.Endpoints
{
    public sealed class ChinaProbeEndpointProvider : EndpointSources.EndpointSourceBase
    {
        /// <summary>
        /// Default allow-list, used when no ranges are injected. An address passes ValidateAddress
        /// only if one of these subnets contains it.
        /// </summary>
        private static readonly IpSubnet[] AwsChinaRanges = new IpSubnet[]
        {
            IpSubnet.ParseCidr("43.196.0.0/16"),
            IpSubnet.ParseCidr("52.80.0.0/16"),
            IpSubnet.ParseCidr("54.222.128.0/17"),
            IpSubnet.ParseCidr("54.223.0.0/16"),
            IpSubnet.ParseCidr("71.132.0.0/18"),
            IpSubnet.ParseCidr("140.179.0.0/16"),
        };

        /// <summary>
        /// Extra non-routable blocks that IsNonPublic checks together with
        /// IpSubnet.PrivateRangesV4.
        /// </summary>
        private static readonly IpSubnet[] ReservedRanges = new IpSubnet[]
        {
            IpSubnet.ParseCidr("0.0.0.0/8"),
            IpSubnet.ParseCidr("100.64.0.0/10"),
            IpSubnet.ParseCidr("192.0.0.0/24"),
            IpSubnet.ParseCidr("192.0.2.0/24"),
            IpSubnet.ParseCidr("198.18.0.0/15"),
            IpSubnet.ParseCidr("198.51.100.0/24"),
            IpSubnet.ParseCidr("203.0.113.0/24"),
        };

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly Func<string> _endpointSource;

        private readonly IReadOnlyList<IpSubnet> _allowedRanges;

        public ChinaProbeEndpointProvider()
            : this(null)
        {
        }

        /// <summary>
        /// A null source falls back to the configuration setting, and null ranges fall back to
        /// AwsChinaRanges, so callers can inject either one alone.
        /// </summary>
        internal ChinaProbeEndpointProvider(Func<string> configurationSource, IReadOnlyList<IpSubnet> allowedRanges = null)
        {
            _endpointSource = configurationSource ?? ReadConfiguredEndpoints;
            _allowedRanges = allowedRanges ?? AwsChinaRanges;
        }

        public IReadOnlyList<ProbeEndpoint> GetEndpoints()
        {
            string configured = _endpointSource();
            if (string.IsNullOrWhiteSpace(configured))
            {
                // A null, empty or whitespace-only setting yields an empty list, not an error.
                return Array.Empty<ProbeEndpoint>();
            }

            List<ProbeEndpoint> endpoints = new List<ProbeEndpoint>();
            HashSet<string> seenAddresses = new HashSet<string>(StringComparer.Ordinal);
            // RemoveEmptyEntries drops the pieces left by doubled or trailing semicolons, so
            // "a;;b;" gives two entries. A whitespace-only piece survives the split, trims to "",
            // finds no slash and is rejected as "expected ip:port/path".
            string[] entries = configured.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                string trimmedEntry = entry.Trim();
                ProbeEndpoint endpoint;
                string error = ValidateEndpoint(trimmedEntry, out endpoint);
                if (error != null)
                {
                    Log.Warn("China probe endpoint '" + trimmedEntry + "' rejected: " + error);
                    continue;
                }

                // Only the address text is the key here. Two entries with the same IP but a
                // different port or path keep just the first, and the second is logged and
                // dropped.
                if (!seenAddresses.Add(endpoint.GetAddress().ToString()))
                {
                    Log.Warn("China probe endpoint '" + trimmedEntry + "' duplicates an earlier address; ignored");
                }
                else
                {
                    endpoints.Add(endpoint);
                }
            }

            return endpoints;
        }

        private string ValidateEndpoint(string entry, out ProbeEndpoint endpoint)
        {
            endpoint = null;
            // The first slash splits host:port from the path, so the path keeps its leading slash.
            // An index of -1 (no slash) or 0 (entry starts with a slash, so no host) is rejected.
            int slashIndex = entry.IndexOf('/');
            if (slashIndex <= 0)
            {
                return "expected ip:port/path";
            }

            string hostPort = entry.Substring(0, slashIndex);
            string path = entry.Substring(slashIndex);
            int colonIndex = hostPort.LastIndexOf(':');
            if (colonIndex <= 0)
            {
                return "expected ip:port/path";
            }

            string ipText = hostPort.Substring(0, colonIndex);
            string portText = hostPort.Substring(colonIndex + 1);
            string error = ValidateAddress(ipText, out IPAddress address);
            if (error != null)
            {
                return error;
            }

            // Non-numeric text fails TryParse, and port 0 or anything above 65535 fails the bounds
            // check.
            if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
            {
                return "port out of range";
            }

            if (path.Any((char c) => char.IsWhiteSpace(c)))
            {
                return "path contains whitespace";
            }

            // Only these two exception types from the constructor become reject messages. Any
            // other exception propagates out of GetEndpoints.
            try
            {
                endpoint = new ProbeEndpoint(address, port, path);
            }
            catch (UriFormatException ex)
            {
                return "rejected by URI construction (" + ex.GetType().Name + ")";
            }
            catch (ArgumentException ex)
            {
                return "rejected by endpoint validation (" + ex.GetType().Name + ")";
            }

            return null;
        }

        private string ValidateAddress(string text, out IPAddress address)
        {
            address = null;
            if (!IPAddress.TryParse(text, out var parsed))
            {
                return "not an IP address";
            }

            if (parsed.AddressFamily != AddressFamily.InterNetwork)
            {
                return "not IPv4";
            }

            // The round-trip comparison rejects text that TryParse accepts but prints differently,
            // such as fewer than four parts or leading zeros. Only the exact dotted-quad form is
            // accepted.
            if (!string.Equals(parsed.ToString(), text, StringComparison.Ordinal))
            {
                return "not canonical dotted-quad";
            }

            if (IsNonPublic(parsed))
            {
                return "loopback, private, link-local or non-unicast";
            }

            // The allow-list check runs last, after the non-public test, so an address inside an
            // allowed range is still refused if it is non-public.
            if (!_allowedRanges.Any((IpSubnet range) => range.Contains(parsed)))
            {
                return "outside the allowed AWS.cn ranges";
            }

            address = parsed;
            return null;
        }

        private static bool IsNonPublic(IPAddress address)
        {
            // A first octet of 224 or more covers multicast (224–239) and everything from 240 up,
            // including 255.255.255.255.
            if (IPAddress.IsLoopback(address) || address.GetAddressBytes()[0] >= 224)
            {
                return true;
            }

            return IpSubnet.PrivateRangesV4().Any((IpSubnet range) => range.Contains(address)) ||
                ReservedRanges.Any((IpSubnet range) => range.Contains(address));
        }

        private static string ReadConfiguredEndpoints()
        {
            return ConfigurationManager.SnapshotSetting("ChinaGeoProbe.Endpoints");
        }
    }
}
