/*
 * Holds an ordered list of rules, mixing filter rules and DNS replace rules, and matches TCP
 * connections, UDP endpoints and DNS names against it, the first fitting rule winning. Every
 * change builds a new read-only list and swaps the reference under the write lock. Readers take
 * the current reference under the read lock and then scan it without the lock, so each scan works
 * on one unchanging snapshot. Rules that name an executable need the process path, which is
 * fetched once per process id and cached until that process exits.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using DnsNames;
using DnsReplaceRules;
using MetadataLabels;
using NetworkFilterRules;
using Networking;
using nfapinet;
using NLog;
using DorlaTor.Service.NetworkFiltering;

namespace NetworkFilterCache;

public class FirewallRuleStore {
    public FirewallRuleStore() {
        processExitCache = new ConcurrentDictionary<uint, string>();
        rulesLock = new ReaderWriterLockSlim();
        // Starting with an empty list means the matchers and RuleCount never see a null
        // collection.
        CurrentRules = new List<ILabeled>().AsReadOnly();
    }
    
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Maps a process id to the path returned by nfsdk_getProcessName, and an entry lives until the
    /// process's Exited event removes it.
    /// </summary>
    private readonly ConcurrentDictionary<uint, string> processExitCache;
    /// <summary>
    /// Guards only the reading and swapping of the CurrentRules reference, because no published
    /// list is ever changed in place.
    /// </summary>
    private readonly ReaderWriterLockSlim rulesLock;
    private ReadOnlyCollection<ILabeled> CurrentRules { get; set; }

    public ILabeled[] RulesArray() {
        return GetRulesInternal().ToArray();
    }

    public int RuleCount {
        get {
            return GetRulesInternal().Count;
        }
    }
    
    /// <summary>
    /// Scans FilterRules in list order, and a null, Unspecified or wildcard criterion places no
    /// limit. The first rule passing every check sets ruleApplied and decides the result: true only
    /// for Block, false for any other action. With no match it returns false and ruleApplied stays
    /// null.
    /// </summary>
    public bool TryMatchTcpConnection(ref NF_TCP_CONN_INFO tcpConnectInfo, out FilterRule ruleApplied /*for logging*/) {
        ruleApplied = null;
        foreach (FilterRule rule in GetRulesInternal().OfType<FilterRule>()) {
            if (rule == null) continue;
            if (rule.Protocol != NfProtocol.Unspecified && rule.Protocol != NfProtocol.Tcp) continue;
            // The connection's ip_family is compared with the numeric value of the rule's family.
            if (rule.AddressFamily != NfAddressFamily.Unspecified &&
                tcpConnectInfo.ip_family != (short)rule.AddressFamily) continue;
            IPEndPoint localEndpoint = tcpConnectInfo.localAddress != null
                ? NFUtil.convertToIpEndpoint(tcpConnectInfo.localAddress)
                : null;
            // ReSharper disable once UseNegatedPatternMatching
            if (rule.LocalAddressBytes != null) {
                // A rule with a local address cannot match a connection whose local address is
                // unknown.
                if (localEndpoint == null) continue;
                if (!new IPAddress(rule.LocalAddressBytes).Equals(localEndpoint.Address))
                    continue;
            }

            IPEndPoint remoteEndpoint = NFUtil.convertToIpEndpoint(tcpConnectInfo.remoteAddress);
            // LocalMaskBytes is tested for exact equality with the remote address, the same test
            // the UDP path makes.
            if (rule.LocalMaskBytes != null &&
                (tcpConnectInfo.remoteAddress == null || !new IPAddress(rule.LocalMaskBytes).Equals(remoteEndpoint.Address)))
                continue;
            // A port range of 0-0 means any port; otherwise both ends count, so [80-443] accepts
            // 443 but rejects 8080.
            if (!rule.RemoteEndpoint.IsAny() && (
                    tcpConnectInfo.remoteAddress == null || remoteEndpoint == null ||
                    !rule.RemoteEndpoint.Contains((ushort)remoteEndpoint.Port)
                )) continue;
            if (!rule.LocalEndpoint.IsAny() &&
                (
                    tcpConnectInfo.localAddress == null || localEndpoint == null ||
                    !rule.LocalEndpoint.Contains((ushort)localEndpoint.Port)
                )) continue;

            // The name is compared ignoring case under the current culture. A failed lookup only
            // skips this rule, and the scan goes on to the next.
            if (rule.Name != null) {
                try {
                    var tcpProcessExe = GetProcessName(tcpConnectInfo.processId);
                    if (!rule.Name.Equals(tcpProcessExe, StringComparison.CurrentCultureIgnoreCase))
                        continue;
                }
                catch (Exception e) {
                    logger.Warn(e,
                        "Failed to check process by exe path - proceeding as if the rule did not match.");
                    continue;
                }
            }

            // Passes when every bit set in the mask is also set in the remote address; see
            // PerformMaskAndCompare.
            if (rule.RemoteMaskBytes != null &&
                (tcpConnectInfo.remoteAddress == null || remoteEndpoint == null ||
                 !PerformMaskAndCompare(remoteEndpoint.Address.GetAddressBytes(),
                     rule.RemoteMaskBytes))) continue;

            if (rule.Subnets is not null &&
                (tcpConnectInfo.remoteAddress == null || remoteEndpoint == null ||
                 !IPAddressIsInAnySubnet(remoteEndpoint.Address, rule.Subnets)))
                continue;
            
            ruleApplied = rule;
            return rule.Action == NfRuleAction.Block;
        }

        return false;
    }

    /// <summary>
    /// An address shorter than subnetMask does not match.
    /// </summary>
    private bool PerformMaskAndCompare(byte[] address, byte[] subnetMask) {
        if (address.Length < subnetMask.Length) {
            return false;
        }
        for (int i = 0; i < subnetMask.Length; i++) {
            if ((subnetMask[i] & address[i]) != subnetMask[i]) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Throws if the process has already exited when Process.GetProcessById runs; callers catch
    /// this and treat the rule as unmatched, and the cached name is dropped.
    /// </summary>
    private string GetProcessName(uint processId) {
        string exePath = null;
        // On a cache hit no NFAPI call is made and no Exited handler is added.
        if (!processExitCache.TryGetValue(processId, out exePath)) {
            exePath = NFAPI.nfsdk_getProcessName(processId);
            // TryAdd fails when another thread cached this id first. That thread's value is then
            // read back, so only the thread that added the entry hooks Exited.
            if (processExitCache.TryAdd(processId, exePath)) {
                try {
                    Process process = Process.GetProcessById((int)processId);
                    // Without EnableRaisingEvents the Exited event is not raised, and the entry
                    // would never be removed.
                    process.EnableRaisingEvents = true;
                    process.Exited += Process_Exited;
                }
                catch {
                    // Removing the entry lets a later call look the process up again instead of
                    // returning the unhooked name.
                    _ = processExitCache.TryRemove(processId, out _);
                    throw;
                }
            }
            else {
                processExitCache.TryGetValue(processId, out exePath);
            }
        }
        
        return exePath;
    }

    private void Process_Exited(object sender, EventArgs e) {
        Process process = (Process)sender;
        // Unsubscribing lets this handler run once per hook.
        process.Exited -= Process_Exited;
        if (!processExitCache.TryGetValue((uint)process.Id, out string exePath)) {
            exePath = "<unknown name>";
        }
        logger.Info($"Process referenced in one of the network filtering rules has exited: {process.Id} {exePath}");
        // After removal, a new process that reuses this id gets its path looked up afresh.
        _ = processExitCache.TryRemove((uint)process.Id, out _);
    }
    
    /// <summary>
    /// Uses the same first-match order and return rule as TryMatchTcpConnection. The family is
    /// compared with each endpoint's AddressFamily, and local addresses are compared byte by byte.
    /// The process-name check runs last, after every address, port and subnet check.
    /// </summary>
    public bool TryMatchUdpEndpoint(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint, uint sourceProcessId, out FilterRule ruleApplied) {
        ruleApplied = null;
        foreach (FilterRule rule in GetRulesInternal().OfType<FilterRule>()) {
            if (rule.Protocol != NfProtocol.Unspecified && rule.Protocol != NfProtocol.Udp) continue;
            if (rule.AddressFamily != NfAddressFamily.Unspecified) {
                // A null endpoint or address skips the family check, unlike the address and port
                // checks below, which reject a null endpoint.
                if (localEndpoint?.Address is not null &&
                    (int)localEndpoint.Address.AddressFamily != (int)rule.AddressFamily)
                    continue;
                if (remoteEndpoint?.Address is not null &&
                    (int)remoteEndpoint.Address.AddressFamily != (int)rule.AddressFamily)
                    continue;
            }
            if (rule.LocalAddressBytes != null) {
                if (localEndpoint?.Address == null ||
                    !localEndpoint.Address.GetAddressBytes().SequenceEqual(rule.LocalAddressBytes))
                    continue;
            }

            if (!rule.LocalEndpoint.IsAny() &&
                (localEndpoint == null || !rule.LocalEndpoint.Contains((ushort)localEndpoint.Port)))
                continue;
            // Compared with the remote address, as in the TCP path.
            if (rule.LocalMaskBytes != null) {
                if (remoteEndpoint?.Address == null ||
                    !remoteEndpoint.Address.GetAddressBytes().SequenceEqual(rule.LocalMaskBytes))
                    continue;
            }

            if (!rule.RemoteEndpoint.IsAny() &&
                (remoteEndpoint == null || !rule.RemoteEndpoint.Contains((ushort)remoteEndpoint.Port)))
                continue;

            if (rule.Subnets is not null &&
                (remoteEndpoint == null || !IPAddressIsInAnySubnet(remoteEndpoint.Address, rule.Subnets)))
                continue;
            
            if (rule.Name != null) {
                try {
                    var uDPProcessExe = GetProcessName(sourceProcessId);
                    if (!rule.Name.Equals(uDPProcessExe, StringComparison.CurrentCultureIgnoreCase))
                        continue;
                }
                catch (Exception e) {
                    logger.Warn(e,
                        "Failed to check process by exe path - proceeding as if the rule did not match.");
                    continue;
                }
            }
            
            ruleApplied = rule;
            return rule.Action == NfRuleAction.Block;
        }

        return false;
    }

    /// <summary>
    /// With prepend, the new rules come before the existing ones and are tried first by every
    /// matcher. Otherwise they go after the existing rules.
    /// </summary>
    internal void InsertRules(IEnumerable<ILabeled> value, bool prepend) {
        List<ILabeled> newRules = new();
        if (prepend) {
            // First in first checked
            newRules.AddRange(value);
            newRules.AddRange(GetRulesInternal());
        }
        else {
            newRules.AddRange(GetRulesInternal());
            newRules.AddRange(value);
        }

        SetRules(newRules.AsReadOnly());
    }
    
    public bool ContainsRule(ILabeled rule) {
        // Uses Equals, so a DnsReplaceRule with the same domain name and group counts as present
        // whatever its IP address.
        return GetRulesInternal().Contains(rule);
    }

    /// <summary>
    /// Returns the number removed and publishes a new list even when that number is zero.
    /// </summary>
    public int RemoveRules(Predicate<ILabeled> filter) {
        List<ILabeled> newRules = GetRulesInternal().ToList();
        int totalRemoved = newRules.RemoveAll(filter);
        SetRules(newRules.AsReadOnly());
        return totalRemoved;
    }

    public void Clear() {
        SetRules(new List<ILabeled>().AsReadOnly());
    }

    private ReadOnlyCollection<ILabeled> GetRulesInternal() {
        rulesLock.EnterReadLock();
        try {
            return CurrentRules;
        }
        finally {
            rulesLock.ExitReadLock();
        }
    }

    private void SetRules(ReadOnlyCollection<ILabeled> value) {
        rulesLock.EnterWriteLock();
        try {
            CurrentRules = value;
        }
        finally {
            rulesLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Returns the address of the first DnsReplaceRule, in list order, whose domain name equals the
    /// query. It returns true whatever address that rule holds. A null name logs a warning and
    /// returns false.
    /// </summary>
    public bool TryResolveDomain(DnsName domainName, out IPAddress replacementRecord) {
        var queryRuleName = domainName;
        replacementRecord = null;
        if (queryRuleName == null) {
            logger.Warn("domainName parameter is null");
            return false;
        }

        var replaceRule = GetRulesInternal().OfType<DnsReplaceRule>()
            .FirstOrDefault(rule => rule.GetDomainName().Equals(queryRuleName));

        if (replaceRule != null) {
            replacementRecord = replaceRule.GetIpAddress();
            logger.Trace($"Found a matching dns replace rule for: {queryRuleName}");
            return true;
        }

        logger.Trace($"No matching dns replace rule found for: {queryRuleName}");
        return false;
    }

    /// <summary>
    /// An empty array gives false, so a rule with an empty Subnets array never matches.
    /// </summary>
    private bool IPAddressIsInAnySubnet(IPAddress address, IpSubnet[] subnets) {
        return subnets.Any(subnet => subnet.Contains(address));
    }
}
