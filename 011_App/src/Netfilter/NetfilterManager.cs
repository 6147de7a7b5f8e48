/*
 * Keeps one process-wide filtering state for a network kill-switch and traffic interceptor,
 * driving two native layers: a WFP module that enforces allow/block rules, and the NFAPI driver
 * that redirects selected traffic. Policy rules live in a shared RuleEngine, and every rule change
 * ends in SyncWfpRules, which rebuilds the WFP rule set from the engine. NFAPI rules are rebuilt
 * from a set of flags (SWG, WireguardBypass, Dns) in SetNfapiRulesFlags. StartFiltering must run
 * before any rule or flag change reaches the native layers. Mutable state is guarded by SyncRoot,
 * and because C# locks are reentrant, public methods may call each other while already holding it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using nfapinet;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.WfpModuleApi;
using DorlaTor.Service.NetworkFiltering;
using ARSoft.Tools.Net;
using NetworkFilterRules;

namespace Netfilter
{
    public static class NetfilterManager
    {
        /// <summary>
        /// Separate named loggers let the full rule dump and per-domain DNS decisions be routed
        /// apart from general service logging.
        /// </summary>
        private static readonly Logger RulesLogger = LogManager.GetLogger("netfilter.rules");
        private static readonly Logger DnsLogger = LogManager.GetLogger("netfilter.dns");
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Single engine shared by WFP sync, DNS resolution and the NFAPI event proxy, so all of
        /// them see the same rule set.
        /// </summary>
        private static readonly RuleEngine Engine = new RuleEngine();
        /// <summary>
        /// Built once during static initialization; RemoveRulesWhere and AreRulesInSync compare
        /// against this list, so these rules survive every removal by predicate.
        /// </summary>
        private static readonly List<FilterRule> PersistentRules = CreatePersistentRules();

        private static readonly WfpModuleApi WfpModule = new WfpModuleApi("");
        /// <summary>
        /// The proxy is handed the same Engine instance, so NFAPI callbacks consult the rules this
        /// class maintains.
        /// </summary>
        private static readonly NF_EventHandler NetfilterEventHandler = new NetfilterEventHandlerProxy(Engine);
        private static readonly object SyncRoot = new();
        private static bool _filteringEnabled = false;
        /// <summary>
        /// Flags of the NFAPI rule sets currently applied in the driver; changed only after
        /// nfsdk_setRulesEx succeeds.
        /// </summary>
        private static NetfilterRulesFlags _rulesFlags = NetfilterRulesFlags.None;
        private static List<NF_RULE_EX> _nfapiRules = new List<NF_RULE_EX>();
        /// <summary>
        /// Last WireGuard bypass rules passed in, cached so they can be reapplied when another flag
        /// changes and no new list is supplied.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> _wireguardNfapiRules = null;
        private static NetworkInterface _activeInterface = null;
        /// <summary>
        /// Record which native layer started, so StopFiltering only tears down what was
        /// initialized.
        /// </summary>
        private static bool _nfapiInitialized = false;
        private static bool _wfpInitialized = false;

        /// <summary>
        /// The list holds the service and UI executables allowed to reach any address, loopback for
        /// both IP families, TCP from the system print spooler over IPv4 and IPv6, and UDP between
        /// ports 68 and 67 in both directions.
        /// </summary>
        private static List<FilterRule> CreatePersistentRules()
        {
            var rules = new List<FilterRule>
            {
                CreateAllowRule(IPAddress.Any, 0, "self-allow-rules", DorlaTorProcess.ExePath),
                CreateAllowRule(IPAddress.Any, 0, "self-allow-rules", Utils.GetUiExePath()),
                CreateAllowRule(IPAddress.Loopback, 0, "self-allow-rules", null),
                CreateAllowRule(IPAddress.IPv6Loopback, 0, "self-allow-rules", null)
            };

            // The spooler needs two rules because each FilterRule carries a single address family
            // and remote network.
            var spoolerIPv4 = new FilterRule();
            spoolerIPv4.SetProtocol(NfProtocol.Tcp);
            spoolerIPv4.SetAddressFamily(NfAddressFamily.InterNetwork);
            spoolerIPv4.SetRemoteNetwork(AddressProvider.GetAnyIPv4Network());
            spoolerIPv4.SetProcessPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe"));
            spoolerIPv4.SetAction(NfRuleAction.Allow);
            spoolerIPv4.SetRulesGroup("KillSwitch_persistent");
            rules.Add(spoolerIPv4);

            var spoolerIPv6 = new FilterRule();
            spoolerIPv6.SetProtocol(NfProtocol.Tcp);
            spoolerIPv6.SetAddressFamily(NfAddressFamily.InterNetworkV6);
            spoolerIPv6.SetRemoteNetwork(AddressProvider.GetAnyIPv6Network());
            spoolerIPv6.SetProcessPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe"));
            spoolerIPv6.SetAction(NfRuleAction.Allow);
            spoolerIPv6.SetRulesGroup("KillSwitch_persistent");
            rules.Add(spoolerIPv6);

            var dhcpClient = new FilterRule();
            dhcpClient.SetProtocol(NfProtocol.Udp);
            dhcpClient.SetLocalPort(68);
            dhcpClient.SetRemotePort(67);
            dhcpClient.SetAction(NfRuleAction.Allow);
            dhcpClient.SetRulesGroup("KillSwitch_persistent");
            rules.Add(dhcpClient);

            var dhcpServer = new FilterRule();
            dhcpServer.SetProtocol(NfProtocol.Udp);
            dhcpServer.SetLocalPort(67);
            dhcpServer.SetRemotePort(68);
            dhcpServer.SetAction(NfRuleAction.Allow);
            dhcpServer.SetRulesGroup("KillSwitch_persistent");
            rules.Add(dhcpServer);

            return rules;
        }

        /// <summary>
        /// Any exception from the native init is turned into NF_STATUS_NOT_INITIALIZED, so callers
        /// only ever see a bool and never a throw.
        /// </summary>
        private static bool InitializeNfapi()
        {
            NF_STATUS nfStatus;
            try
            {
                // The driver name is built from the UI executable name plus a fixed suffix; the
                // event handler passed here receives all intercepted traffic callbacks.
                nfStatus = NFAPI.nfsdk_init(DorlaTorProcess.UiExeName + "Netfilter2", NetfilterEventHandler);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to initialize netfilter due to unexpected exception.");
                nfStatus = NF_STATUS.NF_STATUS_NOT_INITIALIZED;
            }

            if (nfStatus != NF_STATUS.NF_STATUS_SUCCESS)
            {
                Logger.Error("Failed to initialize netfilter. Status: " + nfStatus);
            }

            return nfStatus == NF_STATUS.NF_STATUS_SUCCESS;
        }

        /// <summary>
        /// Returns the result of WfpModule.Initialize, yet the persistent rules are still loaded
        /// into the engine when that result is false; they are skipped only if an exception is
        /// thrown first.
        /// </summary>
        private static bool InitializeWfpModule()
        {
            var initialized = false;
            try
            {
                initialized = WfpModule.Initialize();
                if (!initialized)
                {
                    Logger.Warn("Failed to initialize WFP module");
                }
                else
                {
                    Logger.Info("WFP module initialized successfully");
                }

                // The second argument marks the rules as persistent in the engine.
                Engine.AddRules(PersistentRules, true);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to initialize WFP module due to unexpected exception.");
            }

            return initialized;
        }

        /// <summary>
        /// Both layers are initialized in separate statements, so a failing NFAPI init does not
        /// stop the WFP init; the result is true only if both succeed.
        /// </summary>
        public static bool StartFiltering()
        {
            // Runs in the background and is not awaited, clearing any QUIC block firewall rule
            // left over from an earlier run before SWG can add it again.
            _ = Task.Run(RemoveQuicBlockFirewallRule);

            _nfapiInitialized = InitializeNfapi();
            _wfpInitialized = InitializeWfpModule();
            return _nfapiInitialized && _wfpInitialized;
        }

        /// <summary>
        /// The two flags are not reset here, so a second call would uninitialize again.
        /// </summary>
        public static void StopFiltering()
        {
            if (_wfpInitialized)
            {
                WfpModule.UnInitialize();
            }

            if (_nfapiInitialized)
            {
                NFAPI.nfsdk_free();
            }
        }

        public static bool GetSwgEnabled()
        {
            lock (SyncRoot)
            {
                return (_rulesFlags & NetfilterRulesFlags.SWG) != 0;
            }
        }

        /// <summary>
        /// Does nothing when the SWG flag already equals the requested state. The firewall rule is
        /// added or removed whether or not SetNfapiRulesFlags succeeds.
        /// </summary>
        public static void SetSwgEnabled(bool enabled)
        {
            lock (SyncRoot)
            {
                if (((_rulesFlags & NetfilterRulesFlags.SWG) != 0) != enabled)
                {
                    if (enabled)
                    {
                        Logger.Info("Enabling SWG nfapi rules");
                        SetNfapiRulesFlags(_rulesFlags | NetfilterRulesFlags.SWG);

                        AddQuicBlockFirewallRule();
                    }
                    else
                    {
                        Logger.Info("Disabling SWG nfapi rules");
                        SetNfapiRulesFlags(_rulesFlags & ~NetfilterRulesFlags.SWG);
                        RemoveQuicBlockFirewallRule();
                    }
                }
            }
        }

        /// <summary>
        /// If the bypass flag is already set this returns true without rebuilding, so new endpoints
        /// passed while it is on are ignored until DisableWireguardBypass runs.
        /// </summary>
        public static bool EnableWireguardBypass(IPEndPoint vpnServer, IPAddress localWgPeer, IPAddress remoteWgPeer)
        {
            lock (SyncRoot)
            {
                if (!_rulesFlags.HasFlag(NetfilterRulesFlags.WireguardBypass))
                {
                    Logger.Info("Enabling WireguardBypass nfapi rules");
                    // The cast to short keeps the port's 16 bits; for example 51820 becomes
                    // -13716, and ToNetworkPort casts it back to the same bit pattern.
                    var newRules = GetWireguardBypassNfapiRules(vpnServer.Address, (short)vpnServer.Port, localWgPeer, remoteWgPeer);
                    return SetNfapiRulesFlags(_rulesFlags | NetfilterRulesFlags.WireguardBypass, newRules);
                }

                return true;
            }
        }

        public static bool DisableWireguardBypass()
        {
            lock (SyncRoot)
            {
                if (_rulesFlags.HasFlag(NetfilterRulesFlags.WireguardBypass))
                {
                    Logger.Info("Disabling WireguardBypass nfapi rules");
                    // Only the flag is cleared; _wireguardNfapiRules keeps the old list.
                    return SetNfapiRulesFlags(_rulesFlags & ~NetfilterRulesFlags.WireguardBypass);
                }

                return true;
            }
        }

        /// <summary>
        /// The short port is cast to ushort, so its bit pattern is kept and 0 leaves the remote
        /// port unset (the default argument).
        /// </summary>
        public static FilterRule CreateBlockRule(NfAddressFamily addressFamily,
            NfProtocol protocol = NfProtocol.Unspecified, short remotePort = 0,
            string rulesGroup = null)
        {
            var r = new FilterRule();
            r.SetRulesGroup(rulesGroup);
            r.SetAction(NfRuleAction.Block);
            r.SetProtocol(protocol);
            r.SetRemotePort((ushort)remotePort);
            r.SetAddressFamily(addressFamily);
            return r;
        }

        /// <summary>
        /// With a null condition the rule matches on address family and protocol alone.
        /// </summary>
        public static FilterRule CreateBlockRuleWithCondition(NfAddressFamily addressFamily,
            NfProtocol protocol = NfProtocol.Unspecified, RuleCondition condition = null,
            string rulesGroup = null)
        {
            var r = new FilterRule();
            r.SetRulesGroup(rulesGroup);
            r.SetAction(NfRuleAction.Block);
            r.SetProtocol(protocol);
            r.SetAddressFamily(addressFamily);
            if (condition != null)
            {
                r.SetCondition(condition);
            }
            return r;
        }

        /// <summary>
        /// A null address returns a rule with only action, group and port set, so no address family
        /// is applied. Any family other than IPv4 or IPv6 throws InvalidEnumArgumentException.
        /// </summary>
        public static FilterRule CreateBlockAddressRule(IPAddress remoteAddress,
            short remotePort = 0,
            string rulesGroup = null)
        {
            var r = new FilterRule();
            r.SetRulesGroup(rulesGroup);
            r.SetAction(NfRuleAction.Block);
            r.SetRemotePort((ushort)remotePort);
            if (remoteAddress == null)
            {
                return r;
            }
            if (remoteAddress.AddressFamily != AddressFamily.InterNetwork &&
                remoteAddress.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException("Unsupported AddressFamily: " +
                                                       remoteAddress.AddressFamily);
            r.SetAddressFamily(remoteAddress.AddressFamily);
            r.SetRemoteAddress(remoteAddress.GetAddressBytes());
            return r;
        }

        /// <summary>
        /// Mirrors CreateBlockAddressRule but allows traffic and matches on the local address and
        /// local port instead of the remote ones.
        /// </summary>
        public static FilterRule CreateAllowAddressRule(IPAddress localAddress,
            short localPort = 0,
            string rulesGroup = null)
        {
            var r = new FilterRule();
            r.SetRulesGroup(rulesGroup);
            r.SetAction(NfRuleAction.Allow);
            r.SetLocalPort((ushort)localPort);
            if (localAddress == null)
            {
                return r;
            }
            if (localAddress.AddressFamily != AddressFamily.InterNetwork &&
                localAddress.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException("Unsupported AddressFamily: " +
                                                       localAddress.AddressFamily);
            r.SetAddressFamily(localAddress.AddressFamily);
            r.SetLocalAddress(localAddress.GetAddressBytes());
            return r;
        }

        /// <summary>
        /// A null processPath leaves the rule unscoped to a process; CreatePersistentRules uses
        /// IPAddress.Any with a process path to allow that executable everywhere.
        /// </summary>
        public static FilterRule CreateAllowRule(IPAddress remoteAddress,
            short remotePort = 0, string rulesGroup = null, string processPath = null)
        {
            var r = new FilterRule();
            r.SetRulesGroup(rulesGroup);
            r.SetAction(NfRuleAction.Allow);
            r.SetRemotePort((ushort)remotePort);
            r.SetProcessPath(processPath);
            if (remoteAddress == null)
            {
                return r;
            }
            if (remoteAddress.AddressFamily != AddressFamily.InterNetwork &&
                remoteAddress.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException("Unsupported AddressFamily: " +
                                                       remoteAddress.AddressFamily);
            r.SetAddressFamily(remoteAddress.AddressFamily);
            r.SetRemoteAddress(remoteAddress.GetAddressBytes());
            return r;
        }

        /// <summary>
        /// Forward rules are kept in the engine but SyncWfpRules filters them out, so they never
        /// become WFP rules.
        /// </summary>
        public static ForwardRule CreateForwardRule(IPAddress sourceAddress,
            short sourcePort, IPAddress targetAddress, short targetPort, string rulesGroup = null)
        {
            var r = new ForwardRule(targetAddress, targetPort);
            r.SetGroupName(rulesGroup);
            r.SetSourceAddress(sourceAddress);
            r.SetSourcePort(sourcePort);
            return r;
        }

        public static DnsRule CreateDnsRule(string domain, IPAddress address,
            string rulesGroup)
        {
            var r = new DnsRule();
            r.SetAddress(address);
            // The domain string is parsed into an ARSoft DomainName before it is stored on the
            // rule.
            r.SetDomain(DomainName.Parse(domain));
            r.SetRulesGroup(rulesGroup);
            return r;
        }

        /// <summary>
        /// Returns true when the engine holds a DNS rule for the domain. The address can still be
        /// null then, and the log shows IPAddress.Any for it. False means the query goes to the
        /// VPN's resolver.
        /// </summary>
        public static bool TryResolveDnsQuery(DomainName domain, out IPAddress address)
        {
            address = null;
            lock (SyncRoot)
            {
                if (Engine.TryResolve(domain, out var ipAddress))
                {
                    address = ipAddress;
                    DnsLogger.Info($"{domain} --> {ipAddress ?? IPAddress.Any}");
                    return true;
                }
                else
                {
                    // The engine's out value is passed on even on a miss, so callers should only
                    // use address when the result is true.
                    address = ipAddress;
                    DnsLogger.Info($"{domain} --> vpn dns resolver");
                    return false;
                }
            }
        }

        /// <summary>
        /// Removal and addition happen under one lock so no other thread sees the gap between them;
        /// a null rulesToRemove throws on Count.
        /// </summary>
        public static void ReplaceRules(List<PolicyRule> rulesToRemove,
            List<PolicyRule> rulesToAdd)
        {
            lock (SyncRoot)
            {
                if (rulesToRemove.Count > 0)
                    RemoveRules(rulesToRemove);
                ApplyRuleSet(rulesToAdd);
            }
        }

        public static void RemoveRules(List<PolicyRule> rules)
        {
            if (rules == null || rules.Count == 0)
            {
                return;
            }

            // Membership is tested with List.Contains, so rules are matched by their Equals and
            // not by reference.
            RemoveRulesWhere(rules.Contains);
        }

        public static void RemoveRulesByGroup(string rulesGroup)
        {
            if (rulesGroup == null)
            {
                return;
            }

            // Group names are compared ignoring case, so "KillSwitch" and "killswitch" select the
            // same rules.
            RemoveRulesWhere(rule => string.Equals(rule.GetGroupName(), rulesGroup, StringComparison.OrdinalIgnoreCase));
        }

        public static void RemoveRulesByGroups(params string[] rulesGroups)
        {
            if (rulesGroups == null || rulesGroups.Length == 0)
            {
                return;
            }

            RemoveRulesWhere(rule =>
                rulesGroups.Contains(rule.GetGroupName(), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Central removal path. Returns early when the engine holds nothing beyond the persistent
        /// rules, skips persistent rules when it removes, then resyncs WFP. It turns filtering off
        /// once only persistent rules remain.
        /// </summary>
        private static void RemoveRulesWhere(Predicate<PolicyRule> matchRule)
        {
            lock (SyncRoot)
            {
                if (AreRulesInSync())
                {
                    return;
                }

                // The persistent check comes first, so a predicate that matches everything still
                // leaves PersistentRules in place.
                var num = Engine.RemoveAll(rule => !PersistentRules.Contains(rule) && matchRule(rule));
                Logger.Trace("Removed {0} netfilter rules. Remaining rules: {1}, groups: {2}", num,
                    Engine.GetRuleCount(),
                    string.Join(", ", Engine.GetRules().Select(r => r.GetGroupName()).Distinct()));
                LogRules();
                // WFP is resynced even when filtering is disabled, so the module's rule set stays
                // in line with the engine.
                SyncWfpRules();

                if (!_filteringEnabled)
                {
                    return;
                }

                // Here a true result means only persistent rules are left, so WFP enforcement is
                // switched off while the NFAPI flags stay as they are.
                if (AreRulesInSync())
                {
                    DisableFiltering();
                }
            }
        }

        /// <summary>
        /// Unlike RemoveRulesWhere, this does not call SyncWfpRules; it only disables the module
        /// when filtering was on.
        /// </summary>
        public static void ClearRules()
        {
            lock (SyncRoot)
            {
                Engine.Clear();

                LogRules();
                if (!_filteringEnabled)
                    return;
                DisableFiltering();
            }
        }

        public static void ApplyRuleSet(IEnumerable<PolicyRule> rules, bool persistent = false)
        {
            lock (SyncRoot)
            {
                IEnumerable<PolicyRule> array = null;
                try
                {
                    // SkipWhile drops leading rules that the engine already has and stops at the
                    // first new one, so later rules go on to Distinct whether or not the engine
                    // has them. ToArray runs the logging predicate exactly once per leading rule.
                    array = rules.SkipWhile(IsDuplicateRule).Distinct().ToArray();
                    // If this throws, array may stay null, which stops the WFP resync below,
                    // although filtering can still be enabled when the engine already has rules.
                    Engine.AddRules(array, persistent);
                    LogDuplicateRules(Engine.GetRules(), "_filteringRules");
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Unexpected exception while applying netfilter rules");
                }

                LogRules();
                // The first time the engine has any rules, EnableFiltering does a full sync. Later
                // calls resync only when new rules were accepted.
                if (!_filteringEnabled && Engine.GetRuleCount() > 0)
                {
                    EnableFiltering();
                }
                else if (_filteringEnabled && array != null && array.Count() > 0)
                {
                    SyncWfpRules();
                }
            }
        }

        public static NetworkInterface GetActiveInterface()
        {
            lock (SyncRoot)
            {
                return _activeInterface;
            }
        }

        public static void SetActiveInterface(NetworkInterface networkInterface)
        {
            lock (SyncRoot)
            {
                _activeInterface = networkInterface;
            }
        }

        /// <summary>
        /// Adds an outbound Windows Firewall rule blocking UDP to ports 80 and 443, applied
        /// together with SWG. The fixed -Name is shared with RemoveQuicBlockFirewallRule so the
        /// pair acts on one rule.
        /// </summary>
        public static void AddQuicBlockFirewallRule()
        {
            PowerShellExtensions.RunCmdlet("New-NetFirewallRule",
                new List<string>
                {
                    "-DisplayName 'Perimeter 81 - Block QUIC'",
                    "-Direction Outbound", "-Protocol UDP", "-RemotePort 80, 443",
                    "-Action Block", "-Name '977E7C80-3D25-4829-9B7F-5028E59B0CFE'"
                });
        }

        public static void RemoveQuicBlockFirewallRule()
        {
            PowerShellExtensions.RunCmdlet("Remove-NetFirewallRule",
                new List<string>
                {
                    "-Name '977E7C80-3D25-4829-9B7F-5028E59B0CFE'"
                });
        }

        /// <summary>
        /// Returns true, with a debug log, for rules the engine already has; each new rule is
        /// logged at Info once as it passes.
        /// </summary>
        private static bool IsDuplicateRule(PolicyRule rule)
        {
            if (Engine.ContainsRule(rule))
            {
                Logger.Debug($"Duplicate rule (skip): {rule}");
                return true;
            }

            Logger.Info($"New rule: {rule}");
            return false;
        }

        /// <summary>
        /// Checks every pair, enumerating the sequence again on each Count and ElementAt, and logs
        /// each pair that compares equal. For example, equal rules at 0 and 3 log "duplicate rule
        /// at 0/3".
        /// </summary>
        private static void LogDuplicateRules(IEnumerable<PolicyRule> rules,
            string prefix = null)
        {
            if (rules == null)
            {
                return;
            }

            if (rules.Count() <= 1)
            {
                return;
            }

            if (rules.Count() > 1)
            {
                for (var i = 0; i < rules.Count(); i++)
                {
                    for (var j = i + 1; j < rules.Count(); j++)
                    {
                        if (rules.ElementAt(i).Equals(rules.ElementAt(j)))
                        {
                            var num = i;
                            var num2 = j;
                            Logger.Info(
                                $"{prefix ?? "Netfilter:"}: duplicate rule at {num}/{num2}. Rule: {rules.ElementAt(i)}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the WFP rule set from the engine on every call rather than applying a diff.
        /// Forward rules are excluded, and OfType keeps only FilterRule instances.
        /// </summary>
        private static void SyncWfpRules()
        {
            IEnumerable<PolicyRule> rules =
                from r in Engine.GetRules()
                where r is not ForwardRule
                select r;
            // Clear and re-add run inside one transaction, so the module does not enforce a
            // half-built rule set. The finally closes the transaction even if AddRule throws.
            WfpModule.BeginRulesTransaction();
            try
            {
                WfpModule.ClearRules();
                foreach (var nfRule in rules.OfType<FilterRule>())
                {
                    // Any action other than the enum's default value maps to Allow; only the
                    // default maps to Block.
                    var wfpRuleAction = nfRule.GetAction() != default(NfRuleAction)
                        ? WfpRuleAction.Allow
                        : WfpRuleAction.Block;
                    // Each rule's ToString becomes its WFP name, and the port ranges pass their
                    // start and end separately; a rule with an unset port passes its default
                    // range.
                    WfpModule.AddRule(nfRule.GetLocalAddress(), nfRule.GetRemoteAddress(), nfRule.GetAddressFamily(),
                        nfRule.GetProcessPath(), nfRule.GetLocalPortRange().GetStart(), nfRule.GetLocalPortRange().GetEnd(),
                        nfRule.GetRemotePortRange().GetStart(), nfRule.GetRemotePortRange().GetEnd(), wfpRuleAction,
                        nfRule.ToString(), DorlaTorProcess.ProductName + " rule",
                        (ushort)nfRule.GetProtocol());
                }
            }
            finally
            {
                WfpModule.EndRulesTransaction();
            }
        }

        /// <summary>
        /// A fixed single-rule set, used when the Dns flag is set; the numeric fields are passed to
        /// the driver unchanged.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> GetDnsNfapiRules()
        {
            return new List<NF_RULE_EX>
            {
                new NF_RULE_EX
                {
                    protocol = 17,
                    direction = 3,
                    ip_family = 2,
                    filteringFlag = 18u
                }
            };
        }

        /// <summary>
        /// Two rules that differ only in remote port (443 and 80), given in network byte order as
        /// the driver reads them.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> GetSwgNfapiRules()
        {
            return new List<NF_RULE_EX>
            {
                new NF_RULE_EX
                {
                    protocol = 6,
                    direction = 2,
                    ip_family = 2,
                    filteringFlag = 2u,
                    remotePort = ToNetworkPort(443)
                },
                new NF_RULE_EX
                {
                    protocol = 6,
                    direction = 2,
                    ip_family = 2,
                    filteringFlag = 2u,
                    remotePort = ToNetworkPort(80)
                }
            };
        }

        /// <summary>
        /// An iterator, so the GetAddressBytes calls run only when it is enumerated. The first rule
        /// matches the VPN server endpoint and the second the WireGuard peer address pair.
        /// SetNfapiRulesFlags materializes it with ToList before caching.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> GetWireguardBypassNfapiRules(IPAddress vpnServerAddress, short wgServerPort,
            IPAddress localWgPeerAddress, IPAddress remoteWgPeerAddress)
        {
            yield return new NF_RULE_EX
            {
                direction = 3,
                ip_family = 2,
                remoteIpAddress = vpnServerAddress.GetAddressBytes(),
                remotePort = ToNetworkPort(wgServerPort),
                filteringFlag = 0u
            };
            yield return new NF_RULE_EX
            {
                direction = 3,
                ip_family = 2,
                localIpAddress = localWgPeerAddress.GetAddressBytes(),
                remoteIpAddress = remoteWgPeerAddress.GetAddressBytes(),
                filteringFlag = 0u
            };
        }

        /// <summary>
        /// Builds the full NFAPI rule list from scratch for the requested flags in a fixed order
        /// (SWG, WireguardBypass, Dns) and replaces the driver's rules in one call. Returns true
        /// without touching the driver when the flags are unchanged.
        /// </summary>
        private static bool SetNfapiRulesFlags(NetfilterRulesFlags newFlags, IEnumerable<NF_RULE_EX> wireguardRules = null)
        {
            var flags = newFlags;
            Logger.Info($"New NFAPI rules flags: {flags}");
            lock (SyncRoot)
            {
                if (_rulesFlags == flags)
                {
                    Logger.Debug($"NFAPI flags are the same: {_rulesFlags} / {flags}");
                    return true;
                }

                var newRules = new List<NF_RULE_EX>();
                // A supplied list is copied so it is enumerated once; otherwise the cached bypass
                // rules are reused when another flag changes.
                wireguardRules = wireguardRules?.ToList() ?? _wireguardNfapiRules;
                AddRulesForFlag(NetfilterRulesFlags.SWG, GetSwgNfapiRules(), ref flags, ref newRules);
                AddRulesForFlag(NetfilterRulesFlags.WireguardBypass, wireguardRules, ref flags, ref newRules);
                AddRulesForFlag(NetfilterRulesFlags.Dns, GetDnsNfapiRules(), ref flags, ref newRules);
                // Cached state is updated only on success, so on failure _rulesFlags still
                // describes the rules the driver last accepted.
                var nF_STATUS = NFAPI.nfsdk_setRulesEx(newRules.ToArray());
                if (nF_STATUS == NF_STATUS.NF_STATUS_SUCCESS)
                {
                    Logger.Info("New NFAPI rules applied.");
                    _nfapiRules = newRules;
                    // The bypass list is kept even when the bypass flag was just cleared, so a
                    // later change can reuse it.
                    _wireguardNfapiRules = wireguardRules;
                    _rulesFlags = flags;
                    return true;
                }

                Logger.Error($"Failed to set new NFAPI rules. nfStatus: {nF_STATUS}");
                return false;
            }
        }

        /// <summary>
        /// The order is WFP rules first, then the NFAPI Dns flag, then enforcement. The module is
        /// switched on with its rules already loaded, and the SetNfapiRulesFlags result is not
        /// checked.
        /// </summary>
        private static void EnableFiltering()
        {
            SyncWfpRules();
            SetNfapiRulesFlags(_rulesFlags | NetfilterRulesFlags.Dns);
            WfpModule.Enabled = true;
            _filteringEnabled = true;
            Logger.Info("Netfilter enabled");
        }

        /// <summary>
        /// Only WFP enforcement is switched off; the NFAPI flags, including Dns, stay applied.
        /// </summary>
        private static void DisableFiltering()
        {
            WfpModule.Enabled = false;
            _filteringEnabled = false;
            Logger.Info("Netfilter disabled");
        }

        private static void LogRules()
        {
            // The lambda overload delays building the joined string until the logger decides to
            // write it.
            RulesLogger.Info(
                () => string.Join(Environment.NewLine,
                    Engine.GetRules().Select(r => r.ToString())));
        }

        /// <summary>
        /// Converts to big-endian for the driver; on a little-endian host 443 (0x01BB) becomes
        /// 0xBB01, which is 47873 as a ushort.
        /// </summary>
        private static ushort ToNetworkPort(short port)
        {
            return (ushort)IPAddress.HostToNetworkOrder(port);
        }

        /// <summary>
        /// True when every engine rule is also in PersistentRules, meaning no policy rules are
        /// loaded; an empty engine also returns true.
        /// </summary>
        internal static bool AreRulesInSync()
        {
            return !Engine.GetRules().Except(PersistentRules).Any();
        }

        /// <summary>
        /// Adds a set only when its flag is present and the set is non-null. With WireguardBypass
        /// set and no cached rules, nothing is added but the flag is still stored on success.
        /// </summary>
        private static void AddRulesForFlag(NetfilterRulesFlags flag, IEnumerable<NF_RULE_EX> rules, ref NetfilterRulesFlags flags,
            ref List<NF_RULE_EX> newRules)
        {
            if (flags.HasFlag(flag) && rules != null)
            {
                Logger.Debug($"Adding NF rules for {flag}");
                newRules.AddRange(rules);
            }
        }
    }
}
