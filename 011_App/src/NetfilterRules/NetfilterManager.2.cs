/*
 * Keeps two filtering layers in step: a managed rule list held in a RuleStore and mirrored into
 * the WFP module, and an nfapi rule set assembled from flag-selected groups (DHCP, SWG, WireGuard
 * bypass, DNS, QUIC) and pushed with nfsdk_setRulesEx. StartNetfilter initializes nfapi and then
 * WFP, and WFP setup loads the persistent exception rules through ApplyRules, which can already
 * switch filtering on. Adding rules syncs WFP and enables filtering when the store becomes
 * non-empty. Removing rules resyncs WFP and turns the WFP module off once only exceptions remain.
 * Reference-counted Acquire/Release pairs drive the SWG and QUIC flags, and all shared state is
 * guarded by the reentrant vLock, so nested public calls may lock it again.
 */
using ARSoft.Tools.Net;
using Ace;
using Heijden.DNS;
using Microsoft.Win32;
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WfpModuleApi;
using DorlaTor.Service.Core;
using DorlaTor.Service.CoreApi;
using DorlaTor.Service.NetworkFiltering;
using DorlaTor.Service.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ServiceProcess;

using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using TimeZoneConverter;
using Microsoft.Extensions.DependencyInjection;
using NLog.Fluent;
using NLog;
using nfapinet;
using System.Diagnostics;

namespace NetfilterRules
{
    /// <summary>
    /// Manages the netfilter (nfapi) and WFP filtering rules.
    /// </summary>
    public static partial class NetfilterManager
    {
        /// <summary>
        /// Used only by RedirectPreConnectLeak to dump the full managed rule list, while dnsLogger
        /// records each TryResolveDns decision.
        /// </summary>
        static Logger rulesLogger = NLog.LogManager.GetLogger("netfilter.rules");
        static Logger dnsLogger = NLog.LogManager.GetLogger("netfilter.dns");
        static Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Single store for every managed rule. It is also wrapped by the event handler proxy
        /// below, so the proxy and this class read the same rule set.
        /// </summary>
        static readonly RuleStore _netfilterEventHandler = new RuleStore();

        /// <summary>
        /// List of firewall exceptions that are always allowed and are never removed.
        /// </summary>
        static readonly List<FilterRule> PreApplyFirewallExceptions = CreateFirewallExceptions();

        /// <summary>
        /// Managed implementation of the WFP module
        /// </summary>
        static readonly WfpModuleApi WfpModule = new WfpModuleApi("");

        /// <summary>
        /// Locks for accessing certain class variables.
        /// </summary>
        static readonly object vLock = new object();
        /// <summary>
        /// Number of outstanding AcquireSwgRules calls not yet released. SWG nfapi rules stay on
        /// while it is above zero, and it is only changed under vLock.
        /// </summary>
        static int swgRefCount = 0;
        static bool netFilterEnabled = false; // true if netfilter is enabled, filtering all relevant connections
        static List<NF_RULE_EX> currentNfapiRules = new List<NF_RULE_EX>(); // last successfully loaded NFAPI rules
        /// <summary>
        /// Reused by ApplyNfapiRules when a call passes no bypass rules but keeps the
        /// WireguardBypass flag, so toggling QUIC or SWG does not drop the WireGuard rules. It is
        /// set to null once that flag is cleared.
        /// </summary>
        static List<NF_RULE_EX> currentWgBypassRules = null; // last successfully loaded WireGuard bypass rules
        /// <summary>
        /// Stored and returned through WireguardInterface only; nothing else in this class reads
        /// it.
        /// </summary>
        static NetworkInterface gKillswitchScopeInterface = null;
        static bool nfapiInitialized = false;
        static bool wfpInitialized = false; // WFP module was loaded
        /// <summary>
        /// Flags of the last nfapi rule set the driver accepted. It starts as None, and
        /// ApplyNfapiRules always ORs in DHCP, so the first call never matches it and always pushes
        /// rules.
        /// </summary>
        static NetfilterRulesFlags gInjectedNfapiRulesFlags = NetfilterRulesFlags.None;
        static int quicRefCount = 0;
        /// <summary>
        /// Static initializers run in textual order, so _netfilterEventHandler is already built
        /// when the proxy wraps it here, and nfEventHandler exists before dnsRedirector reads from
        /// it on the next line; reordering these fields would hand them nulls.
        /// </summary>
        static readonly NF_EventHandler nfEventHandler = new NetfilterEventHandlerProxy(_netfilterEventHandler);
        static DnsRedirector dnsRedirector = (nfEventHandler as NetfilterEventHandlerProxy).DnsRedirector; // DNS redirector service

        /// <summary>
        /// Builds the persistent exceptions: the service and UI executables to any remote address,
        /// IPv4 and IPv6 loopback (group "self-allow-rules"), plus spooler TCP and both DHCP
        /// directions (group "KillSwitch_persistent"). IPAddress.Any is an IPv4 address, so the two
        /// process rules get the InterNetwork family with remote address 0.0.0.0.
        /// </summary>
        static List<FilterRule> CreateFirewallExceptions()
        {
            var exceptions = new List<FilterRule>()
            {
                CreateAllowRule(IPAddress.Any, 0, "self-allow-rules", DorlaTorProcess.ExePath),
                CreateAllowRule(IPAddress.Any, 0, "self-allow-rules", Utils.GetUiExePath()),
                CreateAllowRule(IPAddress.Loopback, 0, "self-allow-rules"), //allow all IPv4 loopback traffic
                CreateAllowRule(IPAddress.IPv6Loopback, 0, "self-allow-rules"), //allow all IPv6 loopback traffic
            };

            // The local address lists come from LocalAddressSource, called once, while the static
            // list is being built on first use of the class.
            var spoolerIPv4Rule = new FilterRule { Protocol = NfProtocol.Tcp };
            spoolerIPv4Rule.SetAddressFamily(NfAddressFamily.InterNetwork);
            spoolerIPv4Rule.SetLocalAddresses(LocalAddressSource.GetIPv4Addresses());
            spoolerIPv4Rule.SetLocalProcessPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe")); //spool service process
            spoolerIPv4Rule.Action = NfRuleAction.Allow;
            spoolerIPv4Rule.SetGroup("KillSwitch_persistent");
            exceptions.Add(spoolerIPv4Rule);

            var spoolerIPv6Rule = new FilterRule { Protocol = NfProtocol.Tcp };
            spoolerIPv6Rule.SetAddressFamily(NfAddressFamily.InterNetworkV6);
            spoolerIPv6Rule.SetLocalAddresses(LocalAddressSource.GetIPv6Addresses());
            spoolerIPv6Rule.SetLocalProcessPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe")); //spool service process
            spoolerIPv6Rule.Action = NfRuleAction.Allow;
            spoolerIPv6Rule.SetGroup("KillSwitch_persistent");
            exceptions.Add(spoolerIPv6Rule);

            // No address family is set on the DHCP rules, so family stays whatever FilterRule
            // defaults to. UDP local 68 to remote 67 covers a client talking to a server.
            var dhcpClientRule = new FilterRule { Protocol = NfProtocol.Udp };
            dhcpClientRule.SetLocalPort(68); // DHCP client
            dhcpClientRule.SetRemotePort(67); // DHCP server
            dhcpClientRule.Action = NfRuleAction.Allow;
            dhcpClientRule.SetGroup("KillSwitch_persistent");
            exceptions.Add(dhcpClientRule);

            // Mirror of the previous rule, with local 67 and remote 68, for traffic on the server
            // side.
            var dhcpServerRule = new FilterRule { Protocol = NfProtocol.Udp };
            dhcpServerRule.SetLocalPort(67); // DHCP server
            dhcpServerRule.SetRemotePort(68); // DHCP client
            dhcpServerRule.Action = NfRuleAction.Allow;
            dhcpServerRule.SetGroup("KillSwitch_persistent");
            exceptions.Add(dhcpServerRule);

            return exceptions;
        }

        /// <summary>
        /// Getter reports the SWG bit of the applied nfapi flags. The setter acts only when the
        /// requested value differs from that bit. If ApplyNfapiRules fails, the bit is not stored,
        /// so a later set with the same value tries again.
        /// </summary>
        static bool SwgRulesEnabled
        {
            get
            {
                lock (vLock)
                {
                    return gInjectedNfapiRulesFlags.HasFlag(NetfilterRulesFlags.SWG);
                }
            }
            set
            {
                lock (vLock)
                {
                    // Example: applied flags DHCP|QUIC and value true gives
                    // ApplyNfapiRules(DHCP|QUIC|SWG); value false on DHCP|SWG gives DHCP.
                    if (gInjectedNfapiRulesFlags.HasFlag(NetfilterRulesFlags.SWG) != value)
                    {
                        if (value)
                        {
                            log.Info($"Enabling SWG nfapi rules");
                            ApplyNfapiRules(gInjectedNfapiRulesFlags | NetfilterRulesFlags.SWG);
                        }
                        else
                        {
                            log.Info($"Disabling SWG nfapi rules");
                            ApplyNfapiRules(gInjectedNfapiRulesFlags & ~NetfilterRulesFlags.SWG);
                        }
                        // Set to value whenever the SWG bit differed, whatever ApplyNfapiRules
                        // returned.
                        NFAPI.ProxyToProtocolFilters = value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns only the result of WfpModule.Initialize, yet applies the exception rules (purge
        /// set) even when initialization reports failure. Since the store was empty, ApplyRules
        /// finds rules present and calls EnableFiltering, which turns the WFP module on and adds
        /// the Dns nfapi flag. Any exception is logged and yields false.
        /// </summary>
        static bool InitializeWfpModule()
        {
            bool initialized = false;
            try
            {
                initialized = WfpModule.Initialize();
                if (!initialized)
                {
                    log.Warn("Failed to initialize WFP module");
                }
                else
                {
                    log.Info("WFP module initialized successfully");
                }

                ApplyRules(PreApplyFirewallExceptions, true);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Failed to initialize WFP module due to unexpected exception.");
            }

            return initialized;
        }

        /// <summary>
        /// Initializes the netfilter service.
        /// </summary>
        public static bool StartNetfilter()
        {
            // Fire-and-forget: StartNetfilter does not wait for the cmdlet, and any exception from
            // the task is not observed here.
            Task.Run(RemoveLegacyFirewallRule);

            // nfapi is set up before WFP because InitializeWfpModule can reach nfsdk_setRulesEx
            // through ApplyRules and EnableFiltering.
            nfapiInitialized = InitializeNfapiLibrary();
            wfpInitialized = InitializeWfpModule();

            // Both initializers have already run by this point, so a failed nfapi start does not
            // skip the WFP start.
            return nfapiInitialized && wfpInitialized;
        }

        /// <summary>
        /// Enables SWG rules
        /// </summary>
        public static void AcquireSwgRules()
        {
            // The SwgRulesEnabled setter locks vLock again; this is fine because Monitor locks are
            // reentrant for the same thread.
            lock (vLock)
            {
                ++swgRefCount;
                // Only the 0 to 1 transition turns the rules on. Example: two acquires then one
                // release leave the count at 1 and SWG still enabled.
                if (swgRefCount == 1)
                {
                    SwgRulesEnabled = true;
                }
            }
        }

        /// <summary>
        /// Disables SWG rules
        /// </summary>
        public static void ReleaseSwgRules()
        {
            lock (vLock)
            {
                // Unbalanced releases are logged and ignored, so the count never goes below zero.
                if (swgRefCount == 0)
                {
                    log.Warn($"Cannot disable SWG rules, since the reference count is zero");
                    return;
                }

                --swgRefCount;

                if (swgRefCount == 0)
                {
                    SwgRulesEnabled = false;
                }
            }
        }

        /// <summary>
        /// Enables or disables the QUIC (UDP port 80 and 443) blocking rules
        /// </summary>
        public static bool QuicEnabled
        {
            // The QUIC group blocks outbound UDP to remote ports 80 and 443 for both IPv4 and IPv6
            // (see GetQuicNfapiRules). Like SwgRulesEnabled, it rebuilds the nfapi set only when
            // the bit changes.
            get
            {
                lock (vLock)
                {
                    return gInjectedNfapiRulesFlags.HasFlag(NetfilterRulesFlags.QUIC);
                }
            }
            set
            {
                lock (vLock)
                {
                    if (gInjectedNfapiRulesFlags.HasFlag(NetfilterRulesFlags.QUIC) != value)
                    {
                        if (value)
                        {
                            log.Info($"Enabling QUIC nfapi rules");
                            ApplyNfapiRules(gInjectedNfapiRulesFlags | NetfilterRulesFlags.QUIC);
                        }
                        else
                        {
                            log.Info($"Disabling QUIC nfapi rules");
                            ApplyNfapiRules(gInjectedNfapiRulesFlags & ~NetfilterRulesFlags.QUIC);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enables QUIC rules
        /// </summary>
        public static void AcquireQuicRules()
        {
            lock (vLock)
            {
                // Same counting scheme as AcquireSwgRules: only the first acquire flips
                // QuicEnabled.
                ++quicRefCount;
                if (quicRefCount == 1)
                {
                    QuicEnabled = true;
                }
            }

        }

        /// <summary>
        /// Disables QUIC rules
        /// </summary>
        public static void ReleaseQuicRules()
        {
            lock (vLock)
            {
                // A release with no matching acquire is logged and dropped instead of
                // underflowing.
                if (quicRefCount == 0)
                {
                    log.Warn($"Cannot disable QUIC rules, since the reference count is zero");
                    return;
                }

                --quicRefCount;

                if (quicRefCount == 0)
                {
                    QuicEnabled = false;
                }
            }
        }

        /// <summary>
        /// Removes the legacy Windows firewall rule.
        /// </summary>
        public static void RemoveLegacyFirewallRule()
        {
            // The rule name is passed as one pre-quoted argument string to the
            // Remove-NetFirewallRule PowerShell cmdlet.
            PowerShellExtensions.RunCmdlet("Remove-NetFirewallRule", new List<string>() { "-Name '977E7C80-3D25-4829-9B7F-5028E59B0CFE'" });
        }

        /// <summary>
        /// Enables nfapi rules allowing traffic to the WireGuard endpoint and between the specified IPv4/IPv6 peer addresses.
        /// </summary>
        public static bool EnableWireguardBypass(IPEndPoint ep, IPAddress ipv4, IPAddress ipv6)
        {
            // When the bypass flag is already set, this returns true without rebuilding, so a new
            // endpoint or new peer addresses are ignored until DisableWireguardBypass runs.
            lock (vLock)
            {
                if (!gInjectedNfapiRulesFlags.HasFlag(NetfilterRulesFlags.WireguardBypass))
                {
                    log.Info($"Enabling WireguardBypass nfapi rules");
                    // The (short) cast keeps the port's bits. Example: port 51820 becomes short
                    // -13716 (0xCA6C); on a little-endian host NetworkOrderPortNumber swaps it to
                    // 0x6CCA and returns ushort 27850, the network-order form of 51820.
                    var wgRules = BuildBypassRulesForWgEndpoint(ep.Address, (short)ep.Port, ipv4, ipv6);
                    // The bypass rules come from a lazy iterator; they are built, and null
                    // addresses fail, only when ApplyNfapiRules calls ToList on them under the
                    // lock.
                    return ApplyNfapiRules(gInjectedNfapiRulesFlags | NetfilterRulesFlags.WireguardBypass, wgRules);
                }

                return true;
            }
        }

        /// <summary>
        /// Disables the WireGuard bypass nfapi rules.
        /// </summary>
        public static bool DisableWireguardBypass()
        {
            // Clearing the flag also makes ApplyNfapiRules reset currentWgBypassRules to null.
            // Returns true without touching the driver when bypass was already off.
            lock (vLock)
            {
                if (gInjectedNfapiRulesFlags.HasFlag(NetfilterRulesFlags.WireguardBypass))
                {
                    log.Info($"Disabling WireguardBypass nfapi rules");
                    return ApplyNfapiRules(gInjectedNfapiRulesFlags & ~NetfilterRulesFlags.WireguardBypass);
                }

                return true;
            }
        }

        /// <summary>
        /// Block rule keyed on remote port and address family, with no address set. The short port
        /// is reinterpreted as ushort, so -1 becomes 65535.
        /// </summary>
        public static FilterRule CreateBlockRule(
            NfAddressFamily addressFamily,
            NfProtocol protocol = NfProtocol.Unspecified,
            short port = 0,
            string group = null)
        {
            var rule = new FilterRule();
            rule.SetGroup(group);
            rule.Action = NfRuleAction.Block;
            rule.Protocol = protocol;
            rule.SetRemotePort((ushort)port);
            rule.SetAddressFamily(addressFamily);
            return rule;
        }
        /// <summary>
        /// Same as CreateBlockRule but without a port; a null scope leaves the rule unscoped.
        /// </summary>
        public static FilterRule CreateScopedBlockRule(
            NfAddressFamily addressFamily,
            NfProtocol protocol = NfProtocol.Unspecified,
            RuleScope scope = null,
            string group = null)
        {
            var rule = new FilterRule();
            rule.SetGroup(group);
            rule.Action = NfRuleAction.Block;
            rule.Protocol = protocol;
            rule.SetAddressFamily(addressFamily);

            if (scope != null)
            {
                rule.SetScope(scope);
            }

            return rule;
        }

        /// <summary>
        /// A null address returns a rule with only group, action and remote port set. Only IPv4 and
        /// IPv6 are accepted; any other family throws InvalidEnumArgumentException.
        /// </summary>
        public static FilterRule CreateBlockRuleForAddress(IPAddress addr, short port = 0, string group = null)
        {
            var rule = new FilterRule();
            rule.SetGroup(group);
            rule.Action = NfRuleAction.Block;
            rule.SetRemotePort((ushort)port);

            //default remote ipaddress 0.0.0.0,
            if (addr == null)
            {
                return rule;
            }

            if (addr.AddressFamily != AddressFamily.InterNetwork
                && addr.AddressFamily != AddressFamily.InterNetworkV6)
            {
                throw new InvalidEnumArgumentException(
                    "Unsupported AddressFamily: " + addr.AddressFamily.ToString());
            }

            // The numeric cast relies on NfAddressFamily using the same values as AddressFamily (2
            // for IPv4, 23 for IPv6).
            rule.SetAddressFamily((NfAddressFamily)addr.AddressFamily);
            rule.SetRemoteIpAddress(addr.GetAddressBytes());

            return rule;
        }

        /// <summary>
        /// Unlike the other factories, this one matches on the local port and local IP address, so
        /// port here means the local port.
        /// </summary>
        public static FilterRule CreateAllowRuleForAddress(IPAddress addr, short port = 0, string group = null)
        {
            var rule = new FilterRule();
            rule.SetGroup(group);
            rule.Action = NfRuleAction.Allow;
            rule.SetLocalPort((ushort)port);

            //default local ipaddress 0.0.0.0,
            if (addr == null)
            {
                return rule;
            }

            if (addr.AddressFamily != AddressFamily.InterNetwork
                && addr.AddressFamily != AddressFamily.InterNetworkV6)
            {
                throw new InvalidEnumArgumentException(
                    "Unsupported AddressFamily: " + addr.AddressFamily.ToString());
            }

            rule.SetAddressFamily((NfAddressFamily)addr.AddressFamily);
            rule.SetLocalIpAddress(addr.GetAddressBytes());

            return rule;
        }

        /// <summary>
        /// Matches on remote port and remote address, and optionally on the local process path; a
        /// null processPath is passed through unchanged.
        /// </summary>
        public static FilterRule CreateAllowRule(IPAddress addr, short port = 0, string group = null, string processPath = null)
        {
            var rule = new FilterRule();
            rule.SetGroup(group);
            rule.Action = NfRuleAction.Allow;
            rule.SetRemotePort((ushort)port);
            rule.SetLocalProcessPath(processPath);

            //default remote ipaddress 0.0.0.0,
            if (addr == null)
            {
                return rule;
            }

            if (addr.AddressFamily != AddressFamily.InterNetwork
                && addr.AddressFamily != AddressFamily.InterNetworkV6)
            {
                throw new InvalidEnumArgumentException(
                    "Unsupported AddressFamily: " + addr.AddressFamily.ToString());
            }

            rule.SetAddressFamily((NfAddressFamily)addr.AddressFamily);
            rule.SetRemoteIpAddress(addr.GetAddressBytes());

            return rule;
        }

        /// <summary>
        /// Builds a DNS override that maps the parsed domain name to a fixed address under the
        /// given group.
        /// </summary>
        public static DnsOverride NewDnsRule(string name, IPAddress address, string group)
        {
            var lDomain = new DnsOverride
            {
                Address = address,
            };
            lDomain.SetName(DomainName.Parse(name));
            lDomain.SetGroup(group);

            return lDomain;
        }

        /// <summary>
        /// Returns true when the store holds an exception resolver for the domain. resolver is
        /// always copied from the store's out value and may be null even on true, which the log
        /// shows as 0.0.0.0.
        /// </summary>
        public static bool TryResolveDns(DomainName domain, out IPAddress resolver)
        {
            resolver = null;
            lock (vLock)
            {
                var exceptionDnsRule = _netfilterEventHandler.GetDnsExceptionResolver(domain, out IPAddress addr);
                resolver = addr;

                if (exceptionDnsRule)
                {
                    dnsLogger.Info($"{domain} --> {addr ?? IPAddress.Any}");
                }
                else
                {
                    dnsLogger.Info($"{domain} --> vpn dns resolver");
                }

                return exceptionDnsRule;
            }
        }

        /// <summary>
        /// Removes the specified allow rules and applies the specified block rules.
        /// </summary>
        public static void RedirectTrafficEx(List<RuleBase> allowRules, List<RuleBase> blockRules)
        {
            // Removal and application happen under one lock, so no other vLock user sees the state
            // in between. allowRules must be non-null because its Count is read directly.
            lock (vLock)
            {
                if (allowRules.Count > 0)
                {
                    RemoveRules(allowRules);
                }
                // Removal may have switched the WFP module off. While the store still holds the
                // exception rules, its count stays above zero, so ApplyRules enables filtering
                // again even for an empty blockRules.
                ApplyRules(blockRules);
            }
        }

        /// <summary>
        /// Removes the specified rules.
        /// </summary>
        /// <param name="rules"></param>
        public static void RemoveRules(List<RuleBase> rules)
        {
            // Null or empty input returns before locking, so native rules are not resynced.
            if (rules == null || rules.Count == 0)
            {
                return;
            }

            // Membership uses RuleBase equality, checking each stored rule against the whole list.
            RemoveMatchingRules(rule => rules.Contains(rule));
        }

        /// <summary>
        /// Remove all rules with specified group
        /// </summary>
        /// <param name="ruleGroup"></param>
        public static void RemoveRulesByGroup(string ruleGroup)
        {
            // Group comparison ignores case; with a non-null ruleGroup, rules whose group is null
            // never match.
            if (ruleGroup == null)
            {
                return;
            }

            RemoveMatchingRules(rule => string.Equals(rule.GetGroup(), ruleGroup, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Disables and removes all specified rules groups
        /// </summary>
        /// <param name="rulesGroups"></param>
        public static void RemoveFilteringRulesInGroups(params string[] rulesGroups)
        {
            if (rulesGroups == null || rulesGroups.Length == 0)
            {
                return;
            }

            // Case-insensitive match against any of the listed groups.
            RemoveMatchingRules(rule => rulesGroups.Contains(rule.GetGroup(), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shared removal path. The caller's predicate is wrapped so RemoveMatchingRules cannot
        /// delete a PreApplyFirewallExceptions rule. The WFP module is resynced before any disable,
        /// so it keeps the remaining exception rules while off.
        /// </summary>
        static void RemoveMatchingRules(Predicate<RuleBase> matchRule)
        {
            lock (vLock)
            {
                // When only exceptions (or nothing) remain, there is nothing removable, so it
                // returns without resyncing WFP.
                if (AllRulesExempt())
                {
                    return;
                }

                int removedRules = _netfilterEventHandler.RemoveRuleEntries((rule) => !PreApplyFirewallExceptions.Contains(rule) && matchRule(rule));
                // The arguments are computed before the call, so the rule count and group list are
                // built even when Trace logging is off.
                log.Trace("Removed {0} netfilter rules. Remaining rules: {1}, groups: {2}",
                    removedRules,
                    _netfilterEventHandler.GetFilteringRuleCount(),
                    string.Join(", ", _netfilterEventHandler.GetFilteringRules().Select(r => r.GetGroup()).Distinct()));

                RedirectPreConnectLeak();

                UpdateNativeFilteringRules();

                // Example: the store holds the exceptions plus one block rule that is removed
                // here; AllRulesExempt is now true and the WFP module is switched off, while the
                // nfapi flags stay as they were.
                if (netFilterEnabled && AllRulesExempt())
                {
                    DisableFiltering();
                }
            }
        }

        /// <summary>
        /// Restores the network configuration to an unblocked state.
        /// All rules are deleted.
        /// </summary>
        public static void ResetRules()
        {
            // Clears the store through GCFilteringRules and turns the WFP module off, but neither
            // resyncs WFP rules nor changes nfapi flags.
            lock (vLock)
            {
                _netfilterEventHandler.GCFilteringRules();

                RedirectPreConnectLeak();

                if (netFilterEnabled)
                {
                    DisableFiltering();
                }
            }
        }

        /// <summary>
        /// Adds the specified rules to the filtering rules and enables filtering when needed.
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="purgeRules"></param>
        public static void ApplyRules(IEnumerable<RuleBase> rules, bool purgeRules = false)
        {
            lock (vLock)
            {
                IEnumerable<RuleBase> rulesToApply = null;
                try
                {
                    // SkipWhile drops only the leading run of rules already stored and stops
                    // calling IsDuplicate after the first new rule. Distinct then removes repeats
                    // within the batch. Example: [A stored, B new, A] gives [B, A]. ToArray forces
                    // the query inside the try, so its exceptions are caught too.
                    rulesToApply = rules
                        .SkipWhile(IsDuplicate)
                        .Distinct()
                        .ToArray();

                    // The meaning of purgeRules is left to RuleStore; InitializeWfpModule is the
                    // only shown caller that passes true.
                    _netfilterEventHandler.SetFilteringRules(rulesToApply, purgeRules);

                    TraceFilteringRules(_netfilterEventHandler.GetFilteringRules(), "_filteringRules");
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Unexpected exception while applying netfilter rules");
                }

                RedirectPreConnectLeak();

                // The store count includes the exceptions, so filtering is enabled whenever any
                // rule exists. EnableFiltering does its own WFP sync, so the else branch is not
                // needed then.
                if (!netFilterEnabled && _netfilterEventHandler.GetFilteringRuleCount() > 0)
                {
                    EnableFiltering();
                }
                else if (netFilterEnabled && rulesToApply != null && rulesToApply.Count() > 0)
                {
                    UpdateNativeFilteringRules();
                }
            }
        }

        /// <summary>
        /// WireGuard network interface.
        /// </summary>
        public static NetworkInterface WireguardInterface
        {
            // Only stored and returned here under vLock; no filtering logic in this class reads
            // it.
            get
            {
                lock (vLock)
                {
                    return gKillswitchScopeInterface;
                }
            }
            set
            {
                lock (vLock)
                {
                    gKillswitchScopeInterface = value;
                }
            }
        }

        /// <summary>
        /// Redirects DNS packets to the specified DNS endpoint.
        /// </summary>
        public static void EnableDnsRedirection(IPEndPoint dnsEndpoint)
        {
            // Unlike the rule methods, this does not take vLock. A false result from the
            // redirector becomes an InvalidOperationException that names the endpoint.
            if (!dnsRedirector.StartRedirectUdpDnsPackets(dnsEndpoint))
            {
                throw new InvalidOperationException($"Failed to enable DNS redirection to {dnsEndpoint}");
            }
        }

        /// <summary>
        /// Stops the DNS packets redirection.
        /// </summary>
        public static void DisableDnsRedirection()
        {
            // A false result from the redirector becomes an InvalidOperationException.
            if (!dnsRedirector.StopRedirectUdpDnsPackets())
            {
                throw new InvalidOperationException("Failed to disable DNS redirection");
            }
        }

        /// <summary>
        /// Predicate for ApplyRules' SkipWhile; it logs each rule it checks as either a skipped
        /// duplicate or a new rule.
        /// </summary>
        static bool IsDuplicate(RuleBase r)
        {
            if (_netfilterEventHandler.Contains(r))
            {
                log.Debug($"Duplicate rule (skip): {r}");
                return true;
            }

            log.Info($"New rule: {r}");
            return false;
        }

        /// <summary>
        /// Diagnostic only: compares every pair, calling Count and ElementAt repeatedly, so cost
        /// grows quadratically with rule count. Example: [A, B, A] logs one duplicate at 0/2.
        /// </summary>
        static void TraceFilteringRules(IEnumerable<RuleBase> rules, string scope = null)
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
                for (int i = 0; i < rules.Count(); i++)
                {
                    for (int j = i + 1; j < rules.Count(); j++)
                    {
                        if (rules.ElementAt(i).Equals(rules.ElementAt(j)))
                        {
                            log.Info($"{scope ?? "Netfilter:"}: duplicate rule at {i}/{j}. Rule: {rules.ElementAt(i)}");
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Synchronizes managed and native filtering rules.
        /// </summary>
        static void UpdateNativeFilteringRules()
        {
            // Every shown caller already holds vLock, so the store cannot change during the
            // rebuild.
            var filteringRules = _netfilterEventHandler.GetFilteringRules();
            // The module is rebuilt from scratch: clear, then re-add every FilterRule.
            // EndRulesTransaction sits in finally, so the transaction is closed even if AddRule
            // throws; the exception still propagates to the caller.
            WfpModule.BeginRulesTransaction();
            try
            {
                WfpModule.ClearRules();

                // Only FilterRule instances reach WFP; other RuleBase kinds in the store are
                // skipped. Allow maps to Permit and every other action to Block; rule.ToString()
                // is passed as the rule's text.
                filteringRules.OfType<FilterRule>().ToList().ForEach(
                    r =>
                        WfpModule.AddRule(r.GetLocalProcessPath(), r.GetLocalIpAddress(), (AddressFamily)r.GetAddressFamily(), r.GetDirection(), r.GetLocalPorts().GetMin(), r.GetLocalPorts().GetMax(), r.GetRemotePorts().GetMin(), r.GetRemotePorts().GetMax(), r.Action == NfRuleAction.Allow ? WfpRuleAction.Permit : WfpRuleAction.Block, r.ToString(), $"{DorlaTorProcess.ProductName} rule", (ushort)r.Protocol));
            }
            finally
            {
                WfpModule.EndRulesTransaction();
            }
        }

        #region nfapi
        /// <summary>
        /// This rule list is applied only when SWG is ON.
        /// </summary>
        static IEnumerable<NF_RULE_EX> GetSwgNfapiRules()
        {
            return new List<NF_RULE_EX>()
            {
                new NF_RULE_EX
                {
                    protocol = (byte)IPPROTO.IPPROTO_TCP,
                    direction = (byte)NF_DIRECTION.NF_D_OUT,
                    ip_family = (ushort)AddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                    remotePort = NetworkOrderPortNumber(443)
                },
                new NF_RULE_EX
                {
                    protocol = (byte)IPPROTO.IPPROTO_TCP,
                    direction = (byte)NF_DIRECTION.NF_D_OUT,
                    ip_family = (ushort)AddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                    remotePort = NetworkOrderPortNumber(80)
                },
                new NF_RULE_EX
                {
                    /* Allow communication on localhost */
                    protocol = (byte)IPPROTO.IPPROTO_UDP,
                    ip_family = (ushort)AddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                    remoteIpAddress = IPAddress.Parse("127.0.0.1").GetAddressBytes(),
                    remoteIpAddressMask = IPAddress.Parse("255.0.0.0").GetAddressBytes()
                },
                new NF_RULE_EX
                {
                    /* Allow communication on localhost */
                    protocol = (byte)IPPROTO.IPPROTO_UDP,
                    ip_family = (ushort)AddressFamily.InterNetworkV6,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                    remoteIpAddress = IPAddress.IPv6Loopback.GetAddressBytes()
                },
                new NF_RULE_EX
                {
                    /* Filter inbound DNS traffic */
                    protocol = (byte)IPPROTO.IPPROTO_UDP,
                    direction = (byte)NF_DIRECTION.NF_D_IN,
                    ip_family = (ushort)AddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                    remotePort = NetworkOrderPortNumber(53)
                }
            };
        }

        /// <summary>
        /// This rule list is always applied.
        /// </summary>
        static IEnumerable<NF_RULE_EX> GetDhcpNfapiRules()
        {
            // Added to every nfapi set because ApplyNfapiRules always ORs in the DHCP flag. The
            // outbound rule matches only local port 67 and leaves the remote port open.
            return new List<NF_RULE_EX>()
            {
                new NF_RULE_EX() {
                        /* Allow communication with DHCP Server */
                        protocol = (byte)IPPROTO.IPPROTO_UDP,
                        direction = (byte)NF_DIRECTION.NF_D_IN,
                        ip_family = (ushort)AddressFamily.InterNetwork,
                        filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                        localPort = NetworkOrderPortNumber(68), // udp DHCPClient port
                        remotePort = NetworkOrderPortNumber(67),  // udp DHCPServer port
                    },
                new NF_RULE_EX
                {
                        /* Allow outbound DHCP traffic. */
                        protocol = (byte)IPPROTO.IPPROTO_UDP,
                        direction = (byte)NF_DIRECTION.NF_D_OUT,
                        ip_family = (ushort)AddressFamily.InterNetwork,
                        filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                        localPort = NetworkOrderPortNumber(67)
                }
            };
        }

        /// <summary>
        /// Build a list of nfapinet rules allowing traffic to a VPN endpoint and between the specified WireGuard peer addresses.
        /// </summary>
        static IEnumerable<NF_RULE_EX> BuildBypassRulesForWgEndpoint(IPAddress vpnServerAddress, short wgServerPort, IPAddress localWgPeerAddress, IPAddress remoteWgPeerAddress)
        {
            // This is an iterator, so nothing here runs until it is enumerated. The first rule
            // allows both directions with the server's address on the WireGuard port; the second
            // allows traffic between the two peer addresses. Both are tagged InterNetwork.
            yield return new NF_RULE_EX
            {
                direction = (byte)NF_DIRECTION.NF_D_BOTH,
                ip_family = (ushort)AddressFamily.InterNetwork,
                remoteIpAddress = vpnServerAddress.GetAddressBytes(),
                remotePort = NetworkOrderPortNumber(wgServerPort),
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
            };

            /* Allow localWgPeerAddress and remoteWgPeerAddress */
            yield return new NF_RULE_EX
            {
                direction = (byte)NF_DIRECTION.NF_D_BOTH,
                ip_family = (ushort)AddressFamily.InterNetwork,
                localIpAddress = localWgPeerAddress.GetAddressBytes(),
                remoteIpAddress = remoteWgPeerAddress.GetAddressBytes(),
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
            };
        }

        /// <summary>
        /// Added by EnableFiltering through the Dns flag. Localhost UDP (IPv4 /8 and IPv6 loopback)
        /// is allowed, and IPv4 UDP on remote port 53 is filtered in both directions.
        /// </summary>
        static IEnumerable<NF_RULE_EX> GetDnsProtectionNfapiRules()
        {
            return new List<NF_RULE_EX>()
            {
                new NF_RULE_EX() {
                    /* Allow communication on localhost */
                    protocol = (byte)IPPROTO.IPPROTO_UDP,
                    ip_family = (ushort) System.Net.Sockets.AddressFamily.InterNetwork,
                    remoteIpAddress = IPAddress.Parse("127.0.0.1").GetAddressBytes(), //127.0.0.1
                    remoteIpAddressMask = IPAddress.Parse("255.0.0.0").GetAddressBytes(),
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
                },
                new NF_RULE_EX {
                    /* Allow communication on localhost */
                    protocol = (byte) IPPROTO.IPPROTO_UDP,
                    ip_family = (ushort) AddressFamily.InterNetworkV6,
                    remoteIpAddress = IPAddress.IPv6Loopback.GetAddressBytes(),
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
                },
                new NF_RULE_EX {
                    /* Filter DNS requests */
                    protocol = (byte) IPPROTO.IPPROTO_UDP,
                    direction = (byte)NF_DIRECTION.NF_D_BOTH,
                    ip_family = (ushort) AddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                    remotePort = NetworkOrderPortNumber(53),
                }
            };
        }

        /// <summary>
        /// Four rules: block outbound UDP to remote ports 80 and 443, once for IPv4 and once for
        /// IPv6.
        /// </summary>
        static IEnumerable<NF_RULE_EX> GetQuicNfapiRules()
        {
            return new List<NF_RULE_EX>()
            {
                // QUIC traffic (HTTP over UDP instead of TCP), port 80 and port 443
                new NF_RULE_EX
                {
                    protocol = (byte)IPPROTO.IPPROTO_UDP,
                    direction = (byte)NF_DIRECTION.NF_D_OUT,
                    ip_family = (ushort)AddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                    remotePort = NetworkOrderPortNumber(80)
                },
                new NF_RULE_EX
                {
                    protocol = (byte)IPPROTO.IPPROTO_UDP,
                    direction = (byte)NF_DIRECTION.NF_D_OUT,
                    ip_family = (ushort)AddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                    remotePort = NetworkOrderPortNumber(443)
                },
                new NF_RULE_EX
                {
                    protocol = (byte)IPPROTO.IPPROTO_UDP,
                    direction = (byte)NF_DIRECTION.NF_D_OUT,
                    ip_family = (ushort)AddressFamily.InterNetworkV6,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                    remotePort = NetworkOrderPortNumber(80)
                },
                new NF_RULE_EX
                {
                    protocol = (byte)IPPROTO.IPPROTO_UDP,
                    direction = (byte)NF_DIRECTION.NF_D_OUT,
                    ip_family = (ushort)AddressFamily.InterNetworkV6,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                    remotePort = NetworkOrderPortNumber(443)
                }
            };
        }

        /// <summary>
        /// Set netfilter rules with the given flags. DHCP rules are set always.
        /// </summary>
        /// <param name="flags"></param>
        /// <param name="wgBypassRules"></param>
        static bool ApplyNfapiRules(NetfilterRulesFlags flags, IEnumerable<NF_RULE_EX> wgBypassRules = null)
        {
            // Logs the requested flags, before DHCP is added.
            log.Info($"New NFAPI rules flags: {flags}");
            lock (vLock)
            {
                // DHCP is forced on, so an empty request still yields the two DHCP rules and the
                // flags are never None after a successful call.
                flags |= NetfilterRulesFlags.DHCP;

                // Identical flags return true without contacting the driver. This also means new
                // wgBypassRules are ignored when the WireguardBypass bit is already set.
                if (gInjectedNfapiRulesFlags == flags)
                {
                    log.Debug($"NFAPI flags are the same: {gInjectedNfapiRulesFlags} / {flags}");
                    return true;
                }

                log.Debug($"New NFAPI flags: {flags}");
                var newRules = new List<NF_RULE_EX>();

                // Appends a group only when its flag is set and its list is non-null. Groups are
                // concatenated in the order of the calls below.
                void AddIfFlag(NetfilterRulesFlags flag, IEnumerable<NF_RULE_EX> rules)
                {
                    if (flags.HasFlag(flag) && rules != null)
                    {
                        log.Debug($"Adding NF rules for {flag}");
                        newRules.AddRange(rules);
                    }
                }

                // Example: flags DHCP|SWG|Dns give 2 + 5 + 3 = 10 rules; adding QUIC gives 14.
                AddIfFlag(NetfilterRulesFlags.DHCP, GetDhcpNfapiRules());
                AddIfFlag(NetfilterRulesFlags.SWG, GetSwgNfapiRules());
                // Explicit bypass rules take priority; otherwise the stored ones are reused.
                // ToList runs the iterator once, so the list sent to the driver is the same list
                // kept on success.
                var bypassRules = wgBypassRules?.ToList() ?? currentWgBypassRules;
                AddIfFlag(NetfilterRulesFlags.WireguardBypass, bypassRules);
                AddIfFlag(NetfilterRulesFlags.Dns, GetDnsProtectionNfapiRules());
                AddIfFlag(NetfilterRulesFlags.QUIC, GetQuicNfapiRules());

                // The whole set replaces whatever the driver held, which is why every active group
                // is rebuilt on each change.
                NF_STATUS nfStatus = NFAPI.nfsdk_setRulesEx(newRules.ToArray());
                if (nfStatus == NF_STATUS.NF_STATUS_SUCCESS)
                {
                    log.Info("New NFAPI rules applied.");
                    // State is updated only on success, so on failure the stored flags and rules
                    // still describe what the driver last accepted.
                    currentNfapiRules = newRules;
                    // Kept only while the bypass flag stays set, so clearing the flag drops the
                    // stored rules.
                    currentWgBypassRules = flags.HasFlag(NetfilterRulesFlags.WireguardBypass) ? bypassRules : null;
                    gInjectedNfapiRulesFlags = flags;
                    return true;
                }
                else
                {
                    log.Error($"Failed to set new NFAPI rules. nfStatus: {nfStatus}");
                    return false;
                }
            }
        }

        #endregion

        #region private methods
        /// <summary>
        /// Enables filtering with the current filtering rules.
        /// </summary>
        static void EnableFiltering()
        {
            // WFP rules are synced before the module is switched on, so it never starts with an
            // outdated list.
            UpdateNativeFilteringRules();

            // The ApplyNfapiRules result is not checked; netFilterEnabled becomes true even if the
            // driver rejected the set.
            ApplyNfapiRules(gInjectedNfapiRulesFlags | NetfilterRulesFlags.Dns);

            WfpModule.Enabled = true;

            netFilterEnabled = true;

            log.Info("Netfilter enabled");
        }

        /// <summary>
        /// Revert network configuration to the original state
        /// </summary>
        static void DisableFiltering()
        {
            // Only the WFP module is switched off; its rule list and the nfapi rules, including
            // the Dns group added by EnableFiltering, stay in place.
            WfpModule.Enabled = false;

            netFilterEnabled = false;

            log.Info("Netfilter disabled");
        }

        static void RedirectPreConnectLeak()
        {
            // The lambda defers building the string, so the full rule dump is formatted only when
            // Info is enabled for netfilter.rules.
            rulesLogger.Info(() =>
                string.Join(Environment.NewLine,
                _netfilterEventHandler.GetFilteringRules().Select(r => r.ToString())));
        }

        static ushort NetworkOrderPortNumber(short port)
        {
            // Converts to network byte order for the nfapi rule fields. Example on a little-endian
            // host: 443 (0x01BB) becomes 0xBB01, returned as 47873.
            return (ushort)IPAddress.HostToNetworkOrder(port);
        }

        /// <summary>
        /// Returns true if the ruleset does not contain any non-exception rules
        /// </summary>
        internal static bool AllRulesExempt() =>
            !_netfilterEventHandler.GetFilteringRules()
                .Except(PreApplyFirewallExceptions)
                .Any();

        #endregion
    }
}
