/*
 * Keeps an ordered list of filter rules and checks connections against it. It decides whether a
 * TCP connection or a UDP flow is blocked, maps a DNS name to a replacement address, and picks a
 * redirect for an endpoint. Readers take the current list reference under a read lock and
 * enumerate it after the lock is released. MergeRules, RemoveRules and ClearRules build a new list
 * and swap it in under a write lock. Lookups use the first matching rule in list order, so rules
 * merged at the beginning take precedence. Process names for TCP rules are fetched once per PID
 * and cached until that process exits.
 */
using ARSoft.Tools.Net;
using Heijden.DNS;
using NLog;
using nfapinet;
using DorlaTor.Service.NetworkFiltering;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetworkFilterRules
{
    /// <summary>
    /// Packet network filter which uses a list of IP network rules provided from the outside.
    /// </summary>
    public class FilterRuleManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Cache of processName by PID. This is to avoid repeated nfsdk_getProcessName calls.
        /// </summary>
        private readonly Dictionary<uint, string> _pidToProcessNameCache = new Dictionary<uint, string>();
        /// <summary>
        /// Guards only the reading and replacing of the _rules reference, not the enumeration done
        /// by callers.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim();
        /// <summary>
        /// Always replaced as a whole and never modified after publishing, so a reader holding an
        /// earlier snapshot keeps enumerating an unchanged list.
        /// </summary>
        private ReadOnlyCollection<FilterRule> _rules = new List<FilterRule>().AsReadOnly();
        private ReadOnlyCollection<FilterRule> GetReadRulesThreadSafe() { _readerWriterLockSlim.EnterReadLock(); try { return _rules; } finally { _readerWriterLockSlim.ExitReadLock(); } }
        private void SetRulesThreadSafe(ReadOnlyCollection<FilterRule> value) { _readerWriterLockSlim.EnterWriteLock(); try { _rules = value; } finally { _readerWriterLockSlim.ExitWriteLock(); } }
        /// <summary>
        /// ToArray copies the snapshot, so later rule changes do not affect the returned array.
        /// </summary>
        public FilterRule[] GetRuleArray() => GetReadRulesThreadSafe().ToArray();
        public int GetRuleCount() => GetReadRulesThreadSafe().Count;

        /// <summary>
        /// TCP connection filter
        /// </summary>
        /// <returns>true => a rule was matched and its action is block.
        ///          false => no rule was matched or the matched rule allows.</returns>
        public bool MatchTcpConnection(ref NF_TCP_CONN_INFO connectInfo, out FirewallRule currentMatch)
        {
            // Checks FirewallRule entries in list order; OfType skips every other rule kind. The
            // first rule whose every criterion passes is reported through currentMatch, and its
            // action decides the result.
            currentMatch = null;
            foreach (var r in GetReadRulesThreadSafe().OfType<FirewallRule>())
            {
                if (r == null)
                    continue;

                // Protocol and address family act as wildcards when Unspecified. The family
                // compares the raw ip_family value with the enum's numeric value, for example 2
                // for InterNetwork.
                if (r.TargetProtocol != NfProtocol.Unspecified && r.TargetProtocol != NfProtocol.Tcp ||
                    r.AddressFamily != AddressFamily.Unspecified && connectInfo.ip_family != (short) r.AddressFamily)
                    continue;

                // Taken from the connection whenever it has a local address, so the local port
                // check below also works for a rule that names a local port but no local address.
                IPEndPoint localEndpoint = connectInfo.localAddress == null ? null : NFUtil.convertToIpEndpoint(connectInfo.localAddress);
                if (r.TargetLocalAddress != null)
                {
                    if (connectInfo.localAddress == null)
                        continue;

                    localEndpoint = NFUtil.convertToIpEndpoint(connectInfo.localAddress);
                    // The rule's local address is stored as raw bytes and compared as an
                    // IPAddress, whose equality also requires the same address family.
                    if (!new IPAddress(r.TargetLocalAddress).Equals(localEndpoint.Address))
                        continue;
                }
                var remoteEndpoint = NFUtil.convertToIpEndpoint(connectInfo.remoteAddress);
                // A rule naming a remote address can only match a connection that has one equal to
                // it.
                if (r.TargetRemoteAddress != null && (connectInfo.remoteAddress == null || !new IPAddress(r.TargetRemoteAddress).Equals(remoteEndpoint.Address)))
                    continue;

                // Passes when the rule's remote port range IsAny, even with no remote address;
                // otherwise the connection's remote port must be IsInRange.
                if (!(r.TargetRemotePort.IsAny || connectInfo.remoteAddress != null && remoteEndpoint != null && r.TargetRemotePort.IsInRange((ushort) remoteEndpoint.Port)))
                    continue;

                // A rule with a specific local port range never matches a connection lacking a
                // local address.
                if (!r.TargetLocalPort.IsAny && (connectInfo.localAddress == null || localEndpoint == null || !r.TargetLocalPort.IsInRange((ushort)localEndpoint.Port)))
                    continue;

                if(r.TargetProcessName != null)
                {
                    try
                    {
                        // On a cache miss the name is fetched through NFAPI and stored, and an
                        // Exited handler is attached so the entry is removed when the process
                        // ends.
                        if (!_pidToProcessNameCache.TryGetValue(connectInfo.processId, out var processName))
                        {
                            processName = NFAPI.nfsdk_getProcessName(connectInfo.processId);
                            _pidToProcessNameCache[connectInfo.processId] = processName;
                            // If the process has already exited, GetProcessById throws and the
                            // catch below treats this rule as not matched.
                            var p = Process.GetProcessById((int) connectInfo.processId);
                            p.EnableRaisingEvents = true;
                            p.Exited += _P_Exited;
                        }

                        // The rule's name must equal the whole value from nfsdk_getProcessName,
                        // ignoring case under the current culture.
                        if (!r.TargetProcessName.Equals(processName, StringComparison.CurrentCultureIgnoreCase))
                            continue;
                    }
                    catch (Exception e)
                    {
                        logger.Warn(e, "Failed to check process by exe path - proceeding as if the rule did not match.");
                        continue;
                    }
                }
                //target remote subnet mask.
                if (r.TargetRemoteSubnetMask == null || connectInfo.remoteAddress != null && remoteEndpoint != null && CheckIfSubnetMasked(remoteEndpoint.Address.GetAddressBytes(), r.TargetRemoteSubnetMask))
                {
                    // Passes when the rule has no subnet list; otherwise the remote address must
                    // fall in at least one listed subnet.
                    if (r.TargetSubnets == null || (connectInfo.remoteAddress != null && remoteEndpoint != null && CheckIPAgainstSubnet(remoteEndpoint.Address, r.TargetSubnets)))
                    {
                        currentMatch = r;
                        // Only Block returns true, but a matching allow rule still ends the
                        // search, so later rules are never reached.
                        return r.ActionToApply == NfRuleAction.Block;
                    }
                }                
            }

            // No rule matched: the connection is not blocked and currentMatch stays null.
            return false;
        }

        /// <summary>
        /// Check given address with target subnet.
        /// </summary>
        /// <param name="a"> given address in byte.</param>
        /// <param name="c"> target address in byte.</param>
        /// <returns></returns>
        private bool CheckIfSubnetMasked(Byte[] a,Byte[] c)
        {
            // An address with fewer bytes than the mask never matches, for example a 4-byte IPv4
            // address against a 16-byte mask.
            if (a.Length < c.Length)
                return false;
            for(int index =0;index < c.Length; index++)
            {
                // Fails when the mask byte has a bit the address byte lacks. For example, mask 255
                // against 255 passes, but mask 1 against 2 fails because 1 & 2 is 0.
                if ((c[index] & a[index]) != c[index])
                    return false;
            }
            return true;
        }

        private void _P_Exited(object sender, EventArgs e)
        {
            // Unsubscribes, logs the cached name if any, and drops the PID so a later process
            // reusing that PID is looked up again.
            var p = (Process) sender;
            p.Exited -= _P_Exited;
            if (!_pidToProcessNameCache.TryGetValue((uint)p.Id, out var processName))
                processName = "<unknown name>";

            logger.Info($"Process referenced in one of the netwrok filtering rules has exited: {p.Id} {processName}");
            _pidToProcessNameCache.Remove((uint)p.Id);
        }

        /// <summary>
        /// UDP filter
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="currentMatch"></param>
        /// <returns>true => a rule was matched and its action is block.
        ///          false => no rule was matched or the matched rule allows.</returns>
        public bool MatchUdpRule(IPEndPoint source, IPEndPoint destination, out FirewallRule currentMatch)
        {
            // Uses the same first-match rule as the TCP filter but has no process-name or mask
            // check. Either endpoint may be null: a null endpoint skips the family check, but it
            // fails any rule naming an address, a specific port range or subnets for that side.
            currentMatch = null;

            foreach (var r in GetReadRulesThreadSafe().OfType<FirewallRule>())
            {
                if (r.TargetProtocol != NfProtocol.Unspecified && r.TargetProtocol != NfProtocol.Udp)
                    continue;

                if (r.AddressFamily != AddressFamily.Unspecified)
                {
                    // Every endpoint that is present must have the rule's family, so a mixed
                    // IPv4/IPv6 pair never matches a family-specific rule.
                    if (source?.Address != null && source.Address.AddressFamily != r.AddressFamily)
                        continue;

                    if (destination?.Address != null && destination.Address.AddressFamily != r.AddressFamily)
                        continue;
                }

                // Addresses are compared as raw bytes here, so an IPv4-mapped IPv6 address (16
                // bytes) does not equal a 4-byte IPv4 rule address.
                if (r.TargetLocalAddress != null && !(source?.Address != null && source.Address.GetAddressBytes().SequenceEqual(r.TargetLocalAddress)))
                    continue;

                if (!(r.TargetLocalPort.IsAny || source != null && r.TargetLocalPort.IsInRange((ushort) source.Port)))
                    continue;

                if (r.TargetRemoteAddress != null && !(destination?.Address != null && destination.Address.GetAddressBytes().SequenceEqual(r.TargetRemoteAddress)))
                    continue;

                if (!(r.TargetRemotePort.IsAny || destination != null && r.TargetRemotePort.IsInRange((ushort) destination.Port)))
                    continue;

                if (r.TargetSubnets != null && (destination == null || !CheckIPAgainstSubnet(destination.Address, r.TargetSubnets)))
                    continue;

                currentMatch = r;
                return r.ActionToApply == NfRuleAction.Block;
            }

            return false;
        }

        internal void MergeRules(IEnumerable<FilterRule> value, bool addToBegining)
        {
            // Builds a fresh list so readers of the old snapshot are unaffected. addToBegining
            // places the new rules first, giving them priority in every first-match lookup.
            var l = new List<FilterRule>();
            if (addToBegining)
            {
                l.AddRange(value);
                l.AddRange(GetReadRulesThreadSafe());
            }
            else
            {
                l.AddRange(GetReadRulesThreadSafe());
                l.AddRange(value);
            }
            SetRulesThreadSafe(l.AsReadOnly());            
        }

        public bool ContainsRule(FilterRule rule) => GetReadRulesThreadSafe().Contains(rule);

        public int RemoveRules(Predicate<FilterRule> shouldRemove)
        {
            // Applies the predicate to a copy, publishes the copy and returns the number removed.
            // When nothing matches, the count is 0 and an equal new list is still published.
            var list = GetReadRulesThreadSafe().ToList();
            var count = list.RemoveAll(shouldRemove);
            SetRulesThreadSafe(list.AsReadOnly());
            return count;
        }

        public void ClearRules() => SetRulesThreadSafe(new List<FilterRule>().AsReadOnly());

        private static ushort ToNetOrder(int port) => (ushort) IPAddress.HostToNetworkOrder((short) port);


        /// <summary>
        /// Replace the ip address from host to dns.
        /// </summary>
        ///  <param name="domainName">the host to resolve.</param>
        /// <param name="address">the out ip address putput.</param>
        /// <returns></returns>
        public bool TryGetDnsReplacement(DomainName domainName, out IPAddress address)
        {
            // address stays null when the name is null or no rule matches.
            address = default;

            if (domainName == null)
            {
                logger.Warn($"{nameof(domainName)} parameter is null");
                return false;
            }
            // Takes the first DnsReplaceRule in list order whose AddressFrom equals the name under
            // DomainName's own equality.
            DnsReplaceRule firstOrDefault = GetReadRulesThreadSafe().OfType<DnsReplaceRule>().FirstOrDefault(rule => rule.AddressFrom.Equals(domainName));

            if (firstOrDefault != null)
            {
                address = firstOrDefault.AddressTo;
                logger.Debug($"Found a matching dns replace rule for: {domainName}");
                return true;
            }

            logger.Debug($"No matching dns replace rule found for: {domainName}");
            return false;
        }

        /// <summary>
        /// Check if  predefined rule exist.
        /// </summary>
        /// <param name="connectionfrom"> IP endpoint of source. </param>
        /// <param name="rule"> Output of the actual rule.</param>
        /// <returns></returns>
        public bool TryGetRedirect(IPEndPoint connectionfrom , out RedirectRule rule)
        {
            // A null endpoint yields a null address and port 0, so only rules that wildcard the
            // remote address can match it.
            IPAddress remoteAddressFrom = connectionfrom?.Address;
            int remotePortFrom = connectionfrom?.Port ?? 0;
            rule = GetReadRulesThreadSafe().OfType<RedirectRule>().FirstOrDefault(r => r.RedirectAddress != null &&
                                                                                            (r.TargetRemoteAddress == null || r.TargetRemoteAddress.Equals(IPAddress.Any) || r.TargetRemoteAddress.Equals(IPAddress.IPv6Any) || r.TargetRemoteAddress.Equals(remoteAddressFrom)) &&
                                                                                            (r.TargetRemotePort == 0 || r.TargetRemotePort == remotePortFrom) &&
                                                                                            (remoteAddressFrom == null || r.AddressFamily == remoteAddressFrom.AddressFamily) &&
                                                                                            (!r.RedirectAddress.Equals(remoteAddressFrom) || r.RedirectAddress.Equals(remoteAddressFrom) && r.ValidIpSubnet != remotePortFrom));
            return rule != null;
        }

        /// <summary>
        /// Check if IP address is in any of the subnets.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="subnets"></param>
        /// <returns></returns>
        private bool CheckIPAgainstSubnet(IPAddress address, params CidrAddress[] subnets) => subnets.Any(subnet => subnet.Contains(address));
    }
}
