/*
 * Holds an ordered list of filter rules and checks TCP connections, UDP flows and DNS names
 * against it. The list is swapped as a whole under a reader-writer lock, so the match methods
 * iterate a snapshot that later updates cannot change. Both flow matchers take rules in list
 * order, skip any rule whose set conditions the flow fails, and let the first remaining rule
 * decide, returning true when its action is Block. Rules with a process-name condition look the
 * name up through a cache keyed by process id, whose entries are dropped when the watched process
 * exits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using ARSoft.Tools.Net;
using nfapinet;
using NLog;
using DorlaTor.Service.NetworkFiltering;

namespace FilteringRules
{
    public class FilterRuleStore
    {
        /// <summary>
        /// Only the reference read is locked; writers replace the collection instead of editing it,
        /// so the returned snapshot stays stable while a caller enumerates it.
        /// </summary>
        private ReadOnlyCollection<NetworkFilterRules.FilterRule> GetRules()
        {
            this.rulesLock.EnterReadLock();
            ReadOnlyCollection<NetworkFilterRules.FilterRule> result;
            try
            {
                result = this.rules;
            }
            finally
            {
                this.rulesLock.ExitReadLock();
            }
            return result;
        }

        /// <summary>
        /// Publishes a new collection in one reference swap; callers build the new list first, so
        /// readers see either the old set or the new one, never a half-built list.
        /// </summary>
        private void SetRules(ReadOnlyCollection<NetworkFilterRules.FilterRule> newRules)
        {
            this.rulesLock.EnterWriteLock();
            try
            {
                this.rules = newRules;
            }
            finally
            {
                this.rulesLock.ExitWriteLock();
            }
        }

        public NetworkFilterRules.FilterRule[] GetRulesArray()
        {
            return this.GetRules().ToArray<NetworkFilterRules.FilterRule>();
        }

        public int RuleCount()
        {
            return this.GetRules().Count;
        }

        /// <summary>
        /// The first rule that passes every check ends the search and is passed out in matchedRule,
        /// but the result is true only when its action is Block. With no match, matchedRule stays
        /// null and the result is false. OfType skips entries that are not NetworkFilterRule, such
        /// as DNS rules.
        /// </summary>
        public bool TryMatchTcpConnection(ref NF_TCP_CONN_INFO connection, out NetworkFilterRule matchedRule)
        {
            matchedRule = null;
            int ipFamily = connection.ip_family;
            // Keeps rules for Any or Tcp whose address family is Unspecified or has the same
            // integer value as the connection's ip_family.
            foreach (NetworkFilterRule rule in from x in this.GetRules().OfType<NetworkFilterRule>()
                                               where x != null
                                               where x.VfDY3ZgVGIg() == NfProtocol.Any || x.VfDY3ZgVGIg() == NfProtocol.Tcp
                                               where x.PaEY3aSflV4() == AddressFamily.Unspecified || ipFamily == (int)x.PaEY3aSflV4()
                                               select x)
            {
                IPEndPoint localEndPoint = connection.localAddress == null ? null : NFUtil.convertToIpEndpoint(connection.localAddress);
                // A non-null hM5Y3s3Zre4() pins the local address, so a connection that has no
                // local address or has a different one fails this rule; bu9Y3encYcE() does the
                // same for the remote address below.
                if (rule.hM5Y3s3Zre4() != null)
                {
                    if (connection.localAddress == null)
                    {
                        continue;
                    }
                    localEndPoint = NFUtil.convertToIpEndpoint(connection.localAddress);
                    if (!new IPAddress(rule.hM5Y3s3Zre4()).Equals(localEndPoint.Address))
                    {
                        continue;
                    }
                }
                IPEndPoint remoteEndPoint = NFUtil.convertToIpEndpoint(connection.remoteAddress);
                if (rule.bu9Y3encYcE() != null && (connection.remoteAddress == null || !new IPAddress(rule.bu9Y3encYcE()).Equals(remoteEndPoint.Address)))
                {
                    continue;
                }
                // When oiEY34HLHjM() is false on cOcY3hmXnRr(), the remote port must be accepted
                // by AaJY8CSWI9g and a missing remote endpoint fails the rule; the next check
                // applies hHiY3vY54BL() to the local port in the same way.
                if (!rule.cOcY3hmXnRr().oiEY34HLHjM() && (connection.remoteAddress == null || remoteEndPoint == null || !rule.cOcY3hmXnRr().AaJY8CSWI9g((ushort)remoteEndPoint.Port)))
                {
                    continue;
                }
                if (!rule.hHiY3vY54BL().oiEY34HLHjM() && (connection.localAddress == null || localEndPoint == null || !rule.hHiY3vY54BL().AaJY8CSWI9g((ushort)localEndPoint.Port)))
                {
                    continue;
                }
                // Names are compared with current-culture case folding. A lookup error counts as
                // no match for this rule and does not end the whole call.
                if (rule.XkWY3LEDdVQ() != null)
                {
                    try
                    {
                        string fileName = this.GetProcessName(connection.processId);
                        if (!rule.XkWY3LEDdVQ().Equals(fileName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }
                    }
                    catch (Exception exception)
                    {
                        FilterRuleStore.Logger.Warn(exception, "Failed to check process by exe path - proceeding as if the rule did not match.");
                        continue;
                    }
                }
                // Only the mask check and the following subnet check, which needs the remote
                // address to fall in at least one listed subnet, remain after the process check.
                if (rule.bpAY3UFbJe5() != null && (connection.remoteAddress == null || remoteEndPoint == null || !this.MatchesMask(remoteEndPoint.Address.GetAddressBytes(), rule.bpAY3UFbJe5())))
                {
                    continue;
                }
                if (rule.w8KY3ouyMZM() != null && (connection.remoteAddress == null || remoteEndPoint == null || !this.IsInAnySubnet(remoteEndPoint.Address, rule.w8KY3ouyMZM())))
                {
                    continue;
                }
                matchedRule = rule;
                return rule.xSUY33jdlQN() == NfRuleAction.Block;
            }
            return false;
        }

        /// <summary>
        /// Succeeds when every bit set in mask is also set in address, byte by byte; extra bits in
        /// address are ignored. With mask {10,0,0,0}, address 11.x.x.x passes (10 &amp; 11 = 10)
        /// but 8.x.x.x fails (10 &amp; 8 = 8). address needs at least as many bytes as mask, and an
        /// empty mask matches any address.
        /// </summary>
        private bool MatchesMask(byte[] address, byte[] mask)
        {
            for (int i = 0; i < mask.Length; i++)
            {
                if ((int)(mask[i] & address[i]) != (int)mask[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The native SDK is asked only on a cache miss. Only the thread whose TryAdd succeeds
        /// attaches an exit handler, so each cached id gets one watcher; a thread that loses the
        /// race reads the value the winner stored. The name is returned even when it could not be
        /// cached.
        /// </summary>
        private string GetProcessName(uint processId)
        {
            string text = null;
            if (!this.processNameCache.TryGetValue(processId, out text))
            {
                text = NFAPI.nfsdk_getProcessName(processId);
                if (this.processNameCache.TryAdd(processId, text))
                {
                    try
                    {
                        Process processById = Process.GetProcessById((int)processId);
                        processById.EnableRaisingEvents = true;
                        processById.Exited += new EventHandler(this.OnProcessExited);
                    }
                    catch (Exception exception)
                    {
                        // Without an exit handler the entry could outlive the process, so it is not kept.
                        FilterRuleStore.Logger.Warn(exception, "Could not watch process for exit; name not cached.");
                        string removed;
                        this.processNameCache.TryRemove(processId, out removed);
                    }
                }
                else
                {
                    this.processNameCache.TryGetValue(processId, out text);
                }
            }
            return text;
        }

        /// <summary>
        /// Detaches itself, logs the cached name or a placeholder if the entry is already gone, and
        /// drops the entry so a later process with the same id is looked up again.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            Process process = (Process)sender;
            process.Exited -= new EventHandler(this.OnProcessExited);
            string info;
            if (!this.processNameCache.TryGetValue((uint)process.Id, out info))
            {
                info = "<unknown name>";
            }
            FilterRuleStore.Logger.Info("Process referenced in one of the network filtering rules has exited: " + string.Format("{0} {1}", process.Id, info));
            string text;
            this.processNameCache.TryRemove((uint)process.Id, out text);
        }

        /// <summary>
        /// Uses the same first-match rule as TryMatchTcpConnection, but the family, address, port
        /// and subnet conditions all sit in the query, and only the rules that pass them reach the
        /// process check. The family check runs per endpoint and is skipped for a null endpoint or
        /// address. Addresses are compared as raw bytes.
        /// </summary>
        public bool TryMatchUdpFlow(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, uint processId, out NetworkFilterRule matchedRule)
        {
            matchedRule = null;
            foreach (NetworkFilterRule rule in from x in this.GetRules().OfType<NetworkFilterRule>()
                                               where x != null
                                               where x.VfDY3ZgVGIg() == NfProtocol.Any || x.VfDY3ZgVGIg() == NfProtocol.Udp
                                               where x.PaEY3aSflV4() == AddressFamily.Unspecified || ((localEndPoint == null || localEndPoint.Address == null || (int)localEndPoint.Address.AddressFamily == (int)x.PaEY3aSflV4()) && (remoteEndPoint == null || remoteEndPoint.Address == null || (int)remoteEndPoint.Address.AddressFamily == (int)x.PaEY3aSflV4()))
                                               where x.hM5Y3s3Zre4() == null || (localEndPoint != null && localEndPoint.Address != null && localEndPoint.Address.GetAddressBytes().SequenceEqual(x.hM5Y3s3Zre4()))
                                               where x.hHiY3vY54BL().oiEY34HLHjM() || (localEndPoint != null && x.hHiY3vY54BL().AaJY8CSWI9g((ushort)localEndPoint.Port))
                                               where x.bu9Y3encYcE() == null || (remoteEndPoint != null && remoteEndPoint.Address != null && remoteEndPoint.Address.GetAddressBytes().SequenceEqual(x.bu9Y3encYcE()))
                                               where x.cOcY3hmXnRr().oiEY34HLHjM() || (remoteEndPoint != null && x.cOcY3hmXnRr().AaJY8CSWI9g((ushort)remoteEndPoint.Port))
                                               where x.w8KY3ouyMZM() == null || (remoteEndPoint != null && this.IsInAnySubnet(remoteEndPoint.Address, x.w8KY3ouyMZM()))
                                               select x)
            {
                if (rule.XkWY3LEDdVQ() != null)
                {
                    try
                    {
                        string fileName = this.GetProcessName(processId);
                        if (!rule.XkWY3LEDdVQ().Equals(fileName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }
                    }
                    catch (Exception exception)
                    {
                        FilterRuleStore.Logger.Warn(exception, "Failed to check process by exe path - proceeding as if the rule did not match.");
                        continue;
                    }
                }
                matchedRule = rule;
                return rule.xSUY33jdlQN() == NfRuleAction.Block;
            }
            return false;
        }

        /// <summary>
        /// Order sets priority because matching stops at the first hit: prepend puts newRules ahead
        /// of every existing rule, otherwise they go last. Duplicates are kept.
        /// </summary>
        internal void UpdateRules(IEnumerable<NetworkFilterRules.FilterRule> newRules, bool prepend)
        {
            List<NetworkFilterRules.FilterRule> list = new List<NetworkFilterRules.FilterRule>();
            if (prepend)
            {
                list.AddRange(newRules);
                list.AddRange(this.GetRules());
            }
            else
            {
                list.AddRange(this.GetRules());
                list.AddRange(newRules);
            }
            this.SetRules(list.AsReadOnly());
        }

        public bool ContainsRule(NetworkFilterRules.FilterRule rule)
        {
            return this.GetRules().Contains(rule);
        }

        /// <summary>
        /// Removes every rule the predicate accepts from a copy, publishes the copy and returns the
        /// count; with no matches an equal copy is still published and 0 is returned.
        /// </summary>
        public int RemoveRules(Predicate<NetworkFilterRules.FilterRule> match)
        {
            List<NetworkFilterRules.FilterRule> list = this.GetRules().ToList<NetworkFilterRules.FilterRule>();
            int result = list.RemoveAll(match);
            this.SetRules(list.AsReadOnly());
            return result;
        }

        public void ClearRules()
        {
            this.SetRules(new List<NetworkFilterRules.FilterRule>().AsReadOnly());
        }

        private ushort HostToNetworkPort(int port)
        {
            return (ushort)IPAddress.HostToNetworkOrder((short)port);
        }

        /// <summary>
        /// Returns the Bj3Y8GWeO2M() address of the first DnsReplaceRule in list order whose
        /// DMLY8bqd3v7() equals the requested name. A null name logs a warning and returns false
        /// with a null address.
        /// </summary>
        public bool TryGetDnsReplacement(DomainName requestedName, out IPAddress address)
        {
            var domainName = requestedName;
            address = null;

            if (domainName == null)
            {
                Logger.Warn("domainName parameter is null");
                return false;
            }

            var rules = GetRules().OfType<DnsReplaceRule>();
            var first = rules.FirstOrDefault(x => x.DMLY8bqd3v7().Equals(domainName));


            if (first != null)
            {
                address = first.Bj3Y8GWeO2M();
                Logger.Debug("Found a matching dns replace rule for: " + domainName.ToString());
                return true;
            }
            Logger.Debug("No matching dns replace rule found for: " + domainName.ToString());
            return false;
        }

        private bool IsInAnySubnet(IPAddress ipAddress, IpSubnet[] subnets)
        {
            var address = ipAddress;
            return subnets.Any(subnet => subnet.jpkYlgtbsSr(address));
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Entries are added by GetProcessName and removed when the process exits or when its exit
        /// cannot be watched.
        /// </summary>
        private readonly ConcurrentDictionary<uint, string> processNameCache = new ConcurrentDictionary<uint, string>();

        private readonly ReaderWriterLockSlim rulesLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Starts empty, so reads before the first update see no rules rather than null.
        /// </summary>
        private ReadOnlyCollection<NetworkFilterRules.FilterRule> rules = new List<NetworkFilterRules.FilterRule>().AsReadOnly();
    }
}
