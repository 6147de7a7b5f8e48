/*
 * Manages network filtering through two layers at once: a rule store that is pushed as one batch
 * into the WFP module, and a flag-driven set of global NFAPI driver rules. Initialize starts the
 * driver service through a callback, initializes the WFP module and installs the default allow
 * rules, and installing them turns filtering on. Callers add or remove FilterRule objects; these
 * changes rewrite the stored NetfilterRules into the WFP module, and removals switch the module
 * off when only default rules remain. Feature toggles map to flags whose NF_RULE_EX sets
 * ApplyGlobalRules rebuilds from scratch, and most toggles are reference-counted. SyncObj guards
 * the shared state, and its locks nest because public methods call each other while holding it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using nfapinet;
using System.Net;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using DnsRedirection;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.WfpModuleApi;
using DorlaTor.Service.NetworkFiltering;
using System.Net.NetworkInformation;
using AddressFamily = System.Net.Sockets.AddressFamily;
using ServiceState = DorlaTor.Core.Misc.ServiceAPIHelper.ServiceState;

namespace NetfilterRules
{
    /// <summary>
    /// The NetfilterManager class encapsulates the filtering functions provided by the driver
    /// and the WFP module.
    /// </summary>
    public static class NetfilterManager
    {
        #region Private

        /// <summary>
        /// Separate named logger that receives the full rule dump from LogCurrentRules, so rule
        /// listings can be routed apart from general messages.
        /// </summary>
        private static readonly Logger NfLogger =
            LogManager.GetLogger("netfilter.rules");

        /// <summary>
        /// Named logger used only by TryResolveDns to record the outcome of each lookup.
        /// </summary>
        private static readonly Logger DnsLogger =
            LogManager.GetLogger("netfilter.dns");

        private static readonly Logger Logger =
            LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds every FilterRule added through this class, default ones included; the kernel event
        /// handler below is built over the same instance, so both see the same rules.
        /// </summary>
        private static readonly NetfilterRuleStore RuleStore =
            new();

        /// <summary>
        /// Installed by InitializeWfpModule and protected from RemoveRules, which filters them out;
        /// HasNoCustomRules compares against them. With IPAddress.Any and an executable path,
        /// CreateAllowRuleForProcess yields an IPv4 rule whose Address is the four zero bytes of
        /// 0.0.0.0. The loopback entries carry no path. The two UDP entries allow both DHCP port
        /// pairs: local 68 to remote 67, and local 67 to remote 68. The list is built during static
        /// initialization, so the paths and local address ranges are read once per process.
        /// </summary>
        private static readonly List<NetfilterRule> DefaultRules = new()
        {
            CreateAllowRuleForProcess(IPAddress.Any, 0, "self-allow-rules", DorlaTorProcess.ExePath),
            CreateAllowRuleForProcess(IPAddress.Any, 0, "self-allow-rules", Utils.GetUiExePath()),
            CreateAllowRuleForProcess(IPAddress.Loopback, 0, "self-allow-rules"),
            CreateAllowRuleForProcess(IPAddress.IPv6Loopback, 0, "self-allow-rules"),
            new NetfilterRule
            {
                Protocol = NfProtocol.Tcp,
                AddressFamily = NfAddressFamily.InterNetwork,
                AddressRanges = LocalAddressProvider.GetLocalIPv4Ranges(),
                PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe"),
                Action = NfRuleAction.Allow,
                GroupName = "KillSwitch_persistent"
            },
            new NetfilterRule
            {
                Protocol = NfProtocol.Tcp,
                AddressFamily = NfAddressFamily.InterNetworkV6,
                AddressRanges = LocalAddressProvider.GetLocalIPv6Ranges(),
                PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe"),
                Action = NfRuleAction.Allow,
                GroupName = "KillSwitch_persistent"
            },
            new NetfilterRule
            {
                Protocol = NfProtocol.Unspecified,
                AddressFamily = NfAddressFamily.Unspecified,
                PathName = DorlaTorProcess.OpenVpnExePath,
                Action = NfRuleAction.Allow,
                GroupName = "KillSwitch_persistent"
            },
            new NetfilterRule
            {
                Protocol = NfProtocol.Udp,
                LocalPort = 68,
                Port = 67,
                Action = NfRuleAction.Allow,
                GroupName = "KillSwitch_persistent"
            },
            new NetfilterRule
            {
                Protocol = NfProtocol.Udp,
                LocalPort = 67,
                Port = 68,
                Action = NfRuleAction.Allow,
                GroupName = "KillSwitch_persistent"
            }
        };

        /// <summary>
        /// Single WFP module instance shared by the whole class; UpdateWfpModule rewrites its
        /// rules, and Enable and Disable toggle its Enabled property.
        /// </summary>
        private static readonly WfpModuleApi WfpModule =
            new WfpModuleApi("");

        /// <summary>
        /// Receives driver notifications and is built over RuleStore. It must stay declared after
        /// RuleStore, because static fields initialize in textual order.
        /// </summary>
        private static readonly NF_EventHandler KernelNotificationHandler =
            new NetfilterEventHandlerProxy(RuleStore);

        /// <summary>
        /// Lock for every mutable field here. Monitor locks are re-entrant, so a thread that
        /// already holds it can lock it again without deadlock. For example, EnableSwgHttp holds it
        /// while setting SwgProxyMode, which then calls ApplyGlobalRules.
        /// </summary>
        private static readonly object SyncObj = new();

        /// <summary>
        /// Counts EnableSwgHttp calls not yet matched by DisableSwgHttp; the flag turns on at 1 and
        /// off when the count returns to 0.
        /// </summary>
        private static int _swgProxyModeReferenceCount;
        /// <summary>
        /// Same counting scheme for EnableSwgDns and DisableSwgDns.
        /// </summary>
        private static int _swgDnsRedirectReferenceCount;
        /// <summary>
        /// True once Enable has switched the WFP module on, false after Disable. It decides whether
        /// a rule change enables the module or only updates it.
        /// </summary>
        private static bool _isEnabled;
        /// <summary>
        /// Flags of the global NFAPI rule set last accepted by the driver. It changes only when
        /// nfsdk_setRulesEx succeeds, so the property getters report applied state, not requested
        /// state.
        /// </summary>
        private static NetfilterRulesFlags _currentNfRulesFlags = NetfilterRulesFlags.None;
        /// <summary>
        /// The NF_RULE_EX list last accepted by nfsdk_setRulesEx.
        /// </summary>
        private static List<NF_RULE_EX> _currentNfRulesEx = new();
        /// <summary>
        /// VPN adapter handed in through SetVpnInterface and read back through GetVpnInterface
        /// under the lock.
        /// </summary>
        private static NetworkInterface? _networkInterface;
        /// <summary>
        /// Results of the two initialization steps in Initialize.
        /// </summary>
        private static bool _isInitialized;
        private static bool _isWfpInitialized;
        /// <summary>
        /// Taken from the kernel handler; the cast is needed because that field is typed as
        /// NF_EventHandler. This initializer runs after KernelNotificationHandler's because it is
        /// declared later.
        /// </summary>
        private static DnsRedirector? _dnsRedirector =
            ((NetfilterEventHandlerProxy)KernelNotificationHandler).DnsRedirector;
        /// <summary>
        /// Reference count for EnableQuic and DisableQuic.
        /// </summary>
        private static int _quicReferenceCount;
        /// <summary>
        /// Reference count for the OpenVPN bypass; only the call that raises it from 0 to 1 builds
        /// and applies the server filter.
        /// </summary>
        private static int _openVpnRuleCount;
        /// <summary>
        /// Last applied WireGuard bypass entries, kept so ApplyGlobalRules can rebuild the set when
        /// a later call passes null; cleared when the flag is dropped.
        /// </summary>
        private static IEnumerable<NF_RULE_EX>? _wireguardExtensions;
        /// <summary>
        /// Same role for the OpenVPN bypass entries.
        /// </summary>
        private static IEnumerable<NF_RULE_EX>? _openVpnExtensions;

        /// <summary>
        /// Property relating to the SWG Http proxy.
        /// NOTE: Only ever call EnableSwgHttp and DisableSwgHttp on this property to
        /// manage its value. This is so we keep an accurate reference count of the number of
        /// times it has been externally enabled/disabled.
        /// </summary>
        private static bool SwgProxyMode
        {
            // Reports the SWGHttp bit of the applied flags, so it reads false until the driver has
            // accepted a set containing it.
            get { lock (SyncObj) return (_currentNfRulesFlags & NetfilterRulesFlags.SWGHttp) != 0; }
            set
            {
                lock (SyncObj)
                {
                    // Returns early when the bit already matches, so ApplyGlobalRules and the
                    // proxy switch are not called for a no-op.
                    if ((_currentNfRulesFlags & NetfilterRulesFlags.SWGHttp) != 0 == value)
                        return;

                    if (value)
                    {
                        Logger.Info("Enabling SWG nfapi rules");
                        // Passing null keeps the bypass extension sets that were last applied, so
                        // toggling SWG does not drop an active VPN bypass.
                        ApplyGlobalRules(_currentNfRulesFlags | NetfilterRulesFlags.SWGHttp, null);
                    }
                    else
                    {
                        Logger.Info("Disabling SWG nfapi rules");
                        ApplyGlobalRules(_currentNfRulesFlags & ~NetfilterRulesFlags.SWGHttp, null);
                    }

                    // Switches the SDK's TCP proxying to protocol filters in step with the flag.
                    NFAPI.ProxyToProtocolFiltersTcp = value;
                }
            }
        }

        /// <summary>
        /// Property relating to the SWG Dns proxy.
        /// NOTE: Only ever call EnableSwgDns and DisableSwgDns on this property to
        /// manage its value. This is so we keep an accurate reference count of the number of
        /// times it has been externally enabled/disabled.
        /// </summary>
        private static bool SwgDnsRedirect
        {
            // Reports the SWGDns bit of the applied flags.
            get { lock (SyncObj) return (_currentNfRulesFlags & NetfilterRulesFlags.SWGDns) != 0; }
            set
            {
                lock (SyncObj)
                {
                    if ((_currentNfRulesFlags & NetfilterRulesFlags.SWGDns) != 0 == value)
                        return;

                    if (value)
                    {
                        Logger.Info("Enabling SWG DNS nfapi rules");
                        // Null again keeps the stored bypass sets.
                        ApplyGlobalRules(_currentNfRulesFlags | NetfilterRulesFlags.SWGDns, null);
                    }
                    else
                    {
                        Logger.Info("Disabling SWG DNS nfapi rules");
                        ApplyGlobalRules(_currentNfRulesFlags & ~NetfilterRulesFlags.SWGDns, null);
                    }

                    // UDP counterpart of the TCP proxy switch that SwgProxyMode sets.
                    NFAPI.ProxyToProtocolFiltersUdp = value;
                }
            }
        }

        /// <summary>
        /// Starts the NFAPI SDK with the shared kernel handler. StartDriverService is passed as the
        /// callback that brings the driver service up. The error callback logs and reports a start
        /// failure through eventReporter. Any exception becomes NF_STATUS_NOT_INITIALIZED, so the
        /// method returns false instead of throwing.
        /// </summary>
        private static bool InitializeNfapi(EventReporter eventReporter)
        {
            NF_STATUS nfStatus;

            try
            {
                // The first argument joins the UI executable name with a fixed suffix.
                nfStatus = NFAPI.nfsdk_init(
                    $"{DorlaTorProcess.UiExeName}Netfilter2",
                    KernelNotificationHandler,
                    StartDriverService,
                    (exception, str) =>
                    {
                        Logger.Error(exception, $"Failed to initialize netfilter");
                        eventReporter.Report(DorlaTor.Core.EventReporter.ReportingEvent.BuildNetfilterEventFailedToStart(exception.Message));
                    });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize netfilter due to unexpected exception.");
                // Lets the single status check below cover the exception path too.
                nfStatus = NF_STATUS.NF_STATUS_NOT_INITIALIZED;
            }

            if (nfStatus != NF_STATUS.NF_STATUS_SUCCESS)
                Logger.Error($"Failed to initialize netfilter. Status: {nfStatus.ToString()}");

            return nfStatus == NF_STATUS.NF_STATUS_SUCCESS;
        }


        /// <summary>
        /// Brings a driver service to Running. A running service returns at once. A stopping one is
        /// waited on for up to 120000 ms (two minutes) until it is Stopped. A stopped one is
        /// started. Every path that does not return early then waits up to 120000 ms for Running. A
        /// failed wait or start throws ServiceStartException carrying the current state. A service
        /// in another state, such as start pending, goes straight to the final wait.
        /// </summary>
        private static void StartDriverService(string driverName)
        {
            Logger.Info($"{driverName} driver service startup sequence started.");
            if (ServiceHelper.CheckServiceState(driverName, ServiceState.SERVICE_RUNNING))
            {
                Logger.Info($"{driverName} driver service is in Running state, no need to start");
                return;
            }

            // Check if the service is in the StopPending state and wait for it if that is the case
            if (ServiceHelper.CheckServiceState(driverName, ServiceState.SERVICE_STOP_PENDING))
            {
                Logger.Info($"{driverName} service is in StopPending state, waiting for it to stop...");
                // A service that is still stopping cannot be started, so the stop has to finish
                // first.
                if (!ServiceHelper.WaitServiceStateEx(driverName, new List<ServiceState> { ServiceState.SERVICE_STOPPED }, 120000))
                    throw new ServiceStartException($"Failed waiting for {driverName} service to be in Stopped state. " +
                                        $"Current service state: {ServiceHelper.GetServiceState(driverName)}");
            }

            // Start the service if it is in the Stopped state
            if (ServiceHelper.CheckServiceState(driverName, ServiceState.SERVICE_STOPPED))
            {
                Logger.Info($"{driverName} service is in Stopped state, starting...");
                if (!ServiceHelper.StartServiceByName(driverName))
                    throw new ServiceStartException($"Failed to start {driverName} service. " +
                                        $"Current service state: {ServiceHelper.GetServiceState(driverName)}");
            }

            // Wait for the driver to be in Running state
            if (!ServiceHelper.WaitServiceRunning(driverName, 120000))
                throw new ServiceStartException($"Driver {driverName} is not running, cannot start network filtering. " +
                                    $"Current service state: {ServiceHelper.GetServiceState(driverName)}");
        }

        /// <summary>
        /// Initializes the WFP module, then installs DefaultRules with clearAllRules set, even when
        /// Initialize returned false. The store is then non-empty while filtering is off, so
        /// ApplyNetworkFilteringRules calls Enable. Initialization therefore ends with the module
        /// enabled and the Dns flag requested. Exceptions are logged and leave the result false.
        /// </summary>
        private static bool InitializeWfpModule()
        {
            var result = false;

            try
            {
                result = WfpModule.Initialize();

                if (!result)
                    Logger.Warn($"Failed to initialize WFP module");
                else
                    Logger.Info($"WFP module initialized successfully");

                // Always enable the default rules here.
                ApplyNetworkFilteringRules(DefaultRules, true);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to initialize WFP module due to unexpected exception.");
            }

            return result;
        }

        #endregion

        #region Public

        /// <summary>
        /// Both steps run whatever the other returns, and the method returns true only when both
        /// succeeded. The firewall cleanup runs on a background task that is not awaited, so its
        /// failures are not seen here.
        /// </summary>
        public static bool Initialize(EventReporter eventReporter)
        {
            // Discarding the task lets initialization continue without waiting for the PowerShell
            // cmdlet.
            _ = Task.Run(() => RemoveFirewallRules());

            _isInitialized = InitializeNfapi(eventReporter);
            _isWfpInitialized = InitializeWfpModule();

            return _isInitialized && _isWfpInitialized;
        }

        /// <summary>
        /// This method enables the SWG HTTP proxy.
        /// To do this, it increments the counter of references,
        /// and only enables it after the first call.
        /// </summary>
        public static void EnableSwgHttp()
        {
            lock (SyncObj)
            {
                // The count rises on every call, but only the step from 0 to 1 sets the flag.
                // Three Enable calls therefore need three Disable calls before the proxy rules go
                // away.
                _swgProxyModeReferenceCount++;

                // Only enable the rules the first time
                if (_swgProxyModeReferenceCount == 1)
                    SwgProxyMode = true;
            }
        }

        /// <summary>
        /// This method disables the SWG HTTP proxy if the reference count has gone down to 0, meaning
        /// that there are no remaining reasons for the proxy to be enabled
        /// </summary>
        public static void DisableSwgHttp()
        {
            lock (SyncObj)
            {
                // Protect against negative numbers
                if (_swgProxyModeReferenceCount == 0)
                {
                    // An unmatched Disable call is logged and ignored, so the count never drops
                    // below zero.
                    Logger.Warn($"Cannot disable SWG rules, since the reference count is zero");
                    return;
                }

                // Only the step from 1 to 0 clears the flag.
                _swgProxyModeReferenceCount--;
                if (_swgProxyModeReferenceCount == 0)
                    SwgProxyMode = false;
            }
        }

        /// <summary>
        /// This method enables the SWG DNS proxy.
        /// To do this, it increments the counter of references,
        /// and only enables it after the first call.
        /// </summary>
        public static void EnableSwgDns()
        {
            lock (SyncObj)
            {
                // Example: Enable, Enable, Disable leaves the count at 1 and the DNS redirect flag
                // on.
                _swgDnsRedirectReferenceCount++;

                // Only enable the rules the first time
                if (_swgDnsRedirectReferenceCount == 1)
                    SwgDnsRedirect = true;
            }
        }

        /// <summary>
        /// This method disables the SWG DNS proxy if the reference count has gone down to 0, meaning
        /// that there are no remaining reasons for the proxy to be enabled
        /// </summary>
        public static void DisableSwgDns()
        {
            lock (SyncObj)
            {
                // Protect against negative numbers
                if (_swgDnsRedirectReferenceCount == 0)
                {
                    // Same zero guard as DisableSwgHttp.
                    Logger.Warn($"Cannot disable SWG rules, since the reference count is zero");
                    return;
                }

                _swgDnsRedirectReferenceCount--;
                if (_swgDnsRedirectReferenceCount == 0)
                    SwgDnsRedirect = false;
            }
        }

        /// <summary>
        /// This method enables the QUIC rules.
        /// To do this, it increments the counter of references,
        /// and only enables them after the first call.
        /// </summary>
        public static void EnableQuic()
        {
            lock (SyncObj)
            {
                // The first enable adds the QUIC flag, whose extension set blocks outbound UDP to
                // ports 80 and 443.
                _quicReferenceCount++;

                // Only enable the rules the first time
                if (_quicReferenceCount == 1)
                    SetQuicEnabled(true);
            }
        }

        /// <summary>
        /// This method disables the QUIC rules if the reference count has gone down to 0, meaning
        /// that there are no remaining reasons for them to be enabled.
        /// </summary>
        public static void DisableQuic()
        {
            lock (SyncObj)
            {
                // Protect against negative numbers
                if (_quicReferenceCount == 0)
                {
                    Logger.Warn($"Cannot disable QUIC rules, since the reference count is zero");
                    return;
                }

                // The last disable removes the flag, and with it the UDP 80/443 blocks.
                _quicReferenceCount--;
                if (_quicReferenceCount == 0)
                    SetQuicEnabled(false);
            }
        }

        public static void ClearUdpHashes()
        {
            // Forwards to the SDK call without taking SyncObj.
            NFAPI.nfsdk_clearUdpHashes();
        }

        /// <summary>
        /// Removes a Windows firewall rule by its fixed name through the Remove-NetFirewallRule
        /// cmdlet; Initialize runs it on a background task.
        /// </summary>
        public static void RemoveFirewallRules()
        {
            PowerShellExtensions.RunCmdlet("Remove-NetFirewallRule", new List<string>
            {
                "-Name '977E7C80-3D25-4829-9B7F-5028E59B0CFE'"
            });
        }

        /// <summary>
        /// Reference-counted like the SWG toggles, but only the first call uses its endpoint. Later
        /// calls made while the count is above zero return true and ignore vpnServer.
        /// </summary>
        public static bool EnableOpenVpnBypass(IPEndPoint vpnServer)
        {
            lock (SyncObj)
            {
                _openVpnRuleCount += 1;
                if (_openVpnRuleCount == 1)
                {
                    Logger.Info("Enabling OpenVPN nfapi rules");
                    // The port is narrowed to short for NfPort. The bit pattern survives the cast,
                    // so a port above 32767 still comes out right after the byte swap.
                    var openVpnFilterSet = PrepareOpenVpnFilterSet(vpnServer.Address, ( short )vpnServer.Port);
                    // The new set is passed as the OpenVPN argument, while null for the protocol
                    // argument keeps any stored WireGuard set.
                    return ApplyGlobalRules(_currentNfRulesFlags | NetfilterRulesFlags.OpenVPNBypass, null,
                        openVpnFilterSet);
                }

                // Already active, so nothing is rebuilt.
                return true;
            }
        }

        /// <summary>
        /// Returns true when the count is already zero or is still above zero after decrementing.
        /// Only the final decrement reapplies the rules without the OpenVPN flag, which also clears
        /// the stored OpenVPN set.
        /// </summary>
        public static bool DisableOpenVpnBypass()
        {
            lock (SyncObj)
            {
                if (_openVpnRuleCount == 0)
                {
                    Logger.Warn($"Cannot disable OpenVPN rules, since the reference count is zero");
                    return true;
                }

                _openVpnRuleCount -= 1;
                if (_openVpnRuleCount == 0)
                {
                    Logger.Info("Disabling OpenVPN nfapi rules");
                    return ApplyGlobalRules(_currentNfRulesFlags & ~NetfilterRulesFlags.OpenVPNBypass, null);
                }

                return true;
            }
        }

        /// <summary>
        /// Not reference-counted; the flag alone decides. While it is set, further calls return
        /// true without using the new endpoint or peer addresses, so changing them requires
        /// DisableWireguardBypass first.
        /// </summary>
        public static bool EnableWireguardBypass(IPEndPoint vpnServer, IPAddress localWgPeerAddress,
            IPAddress remoteWgPeerAddress)
        {
            lock (SyncObj)
            {
                if (!_currentNfRulesFlags.HasFlag(NetfilterRulesFlags.WireguardBypass))
                {
                    Logger.Info("Enabling WireguardBypass nfapi rules");
                    // Builds two entries: the server endpoint allowance and the peer-to-peer
                    // allowance.
                    var wgFilter = PrepareWireguardBypassFilterSet(vpnServer.Address, (short)vpnServer.Port, localWgPeerAddress, remoteWgPeerAddress);
                    // Passed as the protocol extension argument, which ApplyGlobalRules stores for
                    // later rebuilds.
                    return ApplyGlobalRules(_currentNfRulesFlags | NetfilterRulesFlags.WireguardBypass, wgFilter);
                }

                return true;
            }
        }

        /// <summary>
        /// Drops the flag if it is set, and ApplyGlobalRules then clears the stored WireGuard set;
        /// returns true when the flag was not set.
        /// </summary>
        public static bool DisableWireguardBypass()
        {
            lock (SyncObj)
            {
                if (_currentNfRulesFlags.HasFlag(NetfilterRulesFlags.WireguardBypass))
                {
                    Logger.Info("Disabling WireguardBypass nfapi rules");
                    return ApplyGlobalRules(_currentNfRulesFlags & ~NetfilterRulesFlags.WireguardBypass, null);
                }

                return true;
            }
        }

        #region Programming interface

        /// <summary>
        /// Builds a block rule matching family, protocol and remote port. The short port is cast to
        /// ushort, so a port above 32767 is passed as the negative short with the same bits; for
        /// example, -1 becomes 65535.
        /// </summary>
        public static NetfilterRule CreateBlockRule(NfAddressFamily addressFamily,
            NfProtocol protocol = NfProtocol.Unspecified, short port = 0, string rulesGroup = null)
        {
            var rule = new NetfilterRule()
            {
                GroupName = rulesGroup,
                Action = NfRuleAction.Block,
                Protocol = protocol,
                Port = (ushort)port,
                AddressFamily = addressFamily
            };

            return rule;
        }

        /// <summary>
        /// Like CreateBlockRule but without a port. An optional condition is attached through
        /// SetCondition, and a null one leaves the rule without a condition.
        /// </summary>
        public static NetfilterRule CreateBlockRuleWithCondition(NfAddressFamily addressFamily,
            NfProtocol protocol = NfProtocol.Unspecified,
            RuleCondition condition = null,
            string rulesGroup = null)
        {
            var rule = new NetfilterRule()
            {
                GroupName = rulesGroup,
                Action = NfRuleAction.Block,
                Protocol = protocol,
                AddressFamily = addressFamily,
            };
            if (condition != null)
            {
                rule.SetCondition(condition);
            }

            return rule;
        }

        /// <summary>
        /// Block rule on a remote address and port. A null address returns the rule with only
        /// group, action and port set. Only IPv4 and IPv6 addresses are accepted.
        /// </summary>
        public static NetfilterRule CreateBlockRuleByAddress(IPAddress address, short port = 0, string rulesGroup = null)
        {
            var rule = new NetfilterRule()
            {
                GroupName = rulesGroup,
                Action = NfRuleAction.Block,
                Port = (ushort)port,
            };

            if (address == null)
                return rule;

            if (address.AddressFamily != AddressFamily.InterNetwork &&
                address.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException($"Unsupported AddressFamily: {address.AddressFamily.ToString()}");

            // The family is converted by its numeric value from System.Net.Sockets.AddressFamily.
            rule.AddressFamily = (NfAddressFamily)address.AddressFamily;
            // Bytes in network order: 4 for IPv4, 16 for IPv6.
            rule.Address = address.GetAddressBytes();

            return rule;
        }

        /// <summary>
        /// Block rule for the addresses from start (Address) to end (MaxAddress), in both
        /// directions at the IP layer. The family is taken from start alone, so both ends are
        /// expected to share it.
        /// </summary>
        public static NetfilterRule CreateBlockRuleBetween(IPAddress start, IPAddress end, NfProtocol protocol = NfProtocol.Unspecified, string rulesGroup = null)
        {
            var startBlockBytes = start.GetAddressBytes();
            var endBlockBytes = end.GetAddressBytes();

            var rule = new NetfilterRule
            {
                GroupName = rulesGroup,
                Action = NfRuleAction.Block,
                Protocol = protocol,
                AddressFamily = (NfAddressFamily)start.AddressFamily,
                Address = startBlockBytes,
                MaxAddress = endBlockBytes,
                Direction = NfRuleDirection.Both,
                LayerLevel = NfRuleLayerLevel.Ip
            };

            return rule;
        }

        /// <summary>
        /// Unlike the block variants, this matches the local side: the port and address go into
        /// LocalPort and LocalAddress. A null address returns a rule carrying only the port.
        /// </summary>
        public static NetfilterRule CreateAllowRuleByAddress(IPAddress address, short port = 0, string rulesGroup = null)
        {
            var rule = new NetfilterRule()
            {
                GroupName = rulesGroup,
                Action = NfRuleAction.Allow,
                LocalPort = (ushort)port
            };

            if (address == null)
                return rule;

            if (address.AddressFamily != AddressFamily.InterNetwork &&
                address.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException($"Unsupported AddressFamily: {address.AddressFamily.ToString()}");

            rule.AddressFamily = (NfAddressFamily)address.AddressFamily;
            rule.LocalAddress = address.GetAddressBytes();

            return rule;
        }

        /// <summary>
        /// General allow rule, outbound at the application layer by default, optionally tied to a
        /// process path. DefaultRules uses it with IPAddress.Any plus an executable path, and with
        /// the loopback addresses and no path.
        /// </summary>
        public static NetfilterRule CreateAllowRuleForProcess(IPAddress address, short port = 0, string rulesGroup = null, string processName = null, NfRuleLayerLevel layerLevel = NfRuleLayerLevel.Application, NfRuleDirection direction = NfRuleDirection.Outbound)
        {
            var rule = new NetfilterRule
            {
                GroupName = rulesGroup,
                Action = NfRuleAction.Allow,
                LayerLevel = layerLevel,
                Direction = direction,
                Port = (ushort)port,
                PathName = processName,
            };

            if (address == null)
                return rule;

            if (address.AddressFamily != AddressFamily.InterNetwork &&
                address.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException($"Unsupported AddressFamily: {address.AddressFamily.ToString()}");

            rule.AddressFamily = (NfAddressFamily)address.AddressFamily;
            rule.Address = address.GetAddressBytes();

            return rule;
        }

        /// <summary>
        /// Wraps the domain, target address and group into one request; the domain string is parsed
        /// with DomainName.Parse.
        /// </summary>
        public static DnsRedirectRequest CreateDnsRedirectRequest(string domain, IPAddress address, string rulesGroup)
        {
            var request = new DnsRedirectRequest
            {
                Address = address,
                Domain = DomainName.Parse(domain),
                GroupName = rulesGroup
            };

            return request;
        }

        #endregion
        #region DnsRedirector methods

        /// <summary>
        /// Queries the rule store under the lock. True means a stored rule answered the name,
        /// though ip may still be null; the log then shows 0.0.0.0. False is logged as falling back
        /// to the VPN DNS resolver.
        /// </summary>
        public static bool TryResolveDns(DomainName domain, out IPAddress? ip)
        {
            ip = null;
            lock (SyncObj)
            {
                var isResolved = RuleStore.TryResolveDnsQuery(domain, out var address);
                ip = address;
                if (isResolved)
                {
                    DnsLogger.Info($"{domain} --> {address ?? IPAddress.Any}");
                }
                else
                {
                    DnsLogger.Info($"{domain} --> vpn dns resolver");
                }

                return isResolved;
            }
        }

        #endregion
        #region Rules management

        /// <summary>
        /// Removes and then adds under one lock, so no other thread sees the state in between; an
        /// empty removal list skips RemoveRules.
        /// </summary>
        public static void ApplyRules(List<FilterRule> rulesToRemove, List<FilterRule> rulesToAdd)
        {
            lock (SyncObj)
            {
                if (rulesToRemove.Count > 0)
                {
                    RemoveRules(rulesToRemove);
                }

                ApplyNetworkFilteringRules(rulesToAdd, false);
            }
        }

        public static void RemoveRules(List<FilterRule> rules)
        {
            if (rules == null || rules.Count == 0)
                return;

            // Matches by Equals through List.Contains; a null or empty list does nothing.
            RemoveRules(r => rules.Contains(r));
        }

        public static void RemoveRulesByGroup(string rulesGroup)
        {
            if (rulesGroup == null)
                return;

            // Group names compare case-insensitively, so "VPN" and "vpn" select the same rules; a
            // null group does nothing.
            RemoveRules(r => string.Equals(r.GetGroupName(), rulesGroup, StringComparison.OrdinalIgnoreCase));
        }

        public static void RemoveRulesByGroups(params string[] rulesGroups)
        {
            if (rulesGroups == null || rulesGroups.Length == 0)
                return;

            // Selects rules in any of the given groups, with the same case-insensitive comparison.
            RemoveRules(r => rulesGroups.Contains(r.GetGroupName(), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shared removal path. Default rules are excluded before the predicate is applied, so no
        /// caller can delete them. After removal the whole store is pushed to the WFP module. If
        /// only defaults remain, the module is switched off while the store keeps the defaults.
        /// </summary>
        private static void RemoveRules(Predicate<FilterRule> matchRule)
        {
            lock (SyncObj)
            {
                // Only the default rules are present, nothing to remove
                if (HasNoCustomRules())
                    return;

                // Example: with the defaults plus two rules in group "a" and one in group "b",
                // RemoveRulesByGroup("a") removes two and leaves the defaults and the "b" rule.
                int count = RuleStore.RemoveAll(r => !DefaultRules.Contains<FilterRule>(r) && matchRule(r));
                Logger.Trace("Removed {0} netfilter rules. Remaining rules: {1}, groups: {2}", count, RuleStore.GetRuleCount(), string.Join(", ", RuleStore.GetRules().Select(r => r.GetGroupName()).Distinct()));

                LogCurrentRules();

                // The WFP rewrite runs even when nothing matched.
                UpdateWfpModule();

                // Update Netfilter
                if (_isEnabled && HasNoCustomRules())
                    Disable();
            }
        }

        /// <summary>
        /// Reset all filtering rules and disable filtering
        /// </summary>
        public static void ReloadRules()
        {
            lock (SyncObj)
            {
                // Clears the store. The WFP module is not rewritten here, only disabled if it was
                // on.
                RuleStore.ClearRules();

                LogCurrentRules();

                if (_isEnabled)
                    Disable();
            }
        }

        /// <summary>
        /// Set the network filtering rules.
        /// </summary>
        public static void ApplyNetworkFilteringRules(IEnumerable<FilterRule> rules, bool clearAllRules = false)
        {
            lock (SyncObj)
            {
                IEnumerable<FilterRule> customRules = null;
                try
                {
                    // Rules already stored at the front of the sequence are logged and dropped.
                    // SkipWhile stops calling AddRuleIfNeeded at the first rule not yet stored and
                    // passes on everything after it. Distinct then removes repeats within the
                    // batch. ToArray fixes the result, so Count() below does not rerun the query.
                    customRules = rules.SkipWhile(AddRuleIfNeeded).Distinct().ToArray();
                    // clearAllRules is forwarded to the store; InitializeWfpModule sets it when
                    // installing DefaultRules.
                    RuleStore.ApplyRules(customRules, clearAllRules);
                    PrintRulesInDebugMode(RuleStore.GetRules(), "_filteringRules");
                }
                catch (Exception e)
                {
                    // After a failure customRules stays null, so only the enable branch below can
                    // still run.
                    Logger.Error(e, "Unexpected exception while applying netfilter rules");
                }

                // When filtering is off and the store holds rules, Enable pushes the whole store
                // and turns the module on. When filtering is already on, the WFP module is
                // rewritten only if at least one rule was passed on.
                LogCurrentRules();

                // Enable the driver if it's not active
                if (!_isEnabled && RuleStore.GetRuleCount() > 0)
                    Enable();
                else if (_isEnabled && customRules != null && customRules.Count() > 0)
                    UpdateWfpModule();
            }
        }

        /// <summary>
        /// Predicate for SkipWhile: true means the rule is already stored and should be skipped.
        /// </summary>
        private static bool AddRuleIfNeeded(FilterRule rule)
        {
            if (RuleStore.HasRule(rule))
            {
                Logger.Debug($"Duplicate rule (skip): {rule}");
                return true;
            }

            Logger.Info($"New rule: {rule}");
            return false;
        }

        /// <summary>
        /// Logs every duplicate pair found by Equals in a pairwise scan, and skips the scan for
        /// fewer than two rules. fileNameSuffix only prefixes the log line.
        /// </summary>
        private static void PrintRulesInDebugMode(IEnumerable<FilterRule> rules, string fileNameSuffix = null)
        {
            if (rules == null)
                return;

            var count = rules.Count();
            if (count <= 1)
                return;

            // Check for duplicates
            if (count > 1)
            {
                for (var outer = 0; outer < count; outer++)
                {
                    for (var inner = outer + 1; inner < count; inner++)
                    {
                        if (rules.ElementAt(outer).Equals(rules.ElementAt(inner)))
                        {
                            Logger.Info($"{fileNameSuffix ?? "Netfilter:"}: duplicate rule at {outer}/{inner}. Rule: {rules.ElementAt(outer)}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This function needs to be called to apply any modification to the filtering rules
        /// </summary>
        private static void UpdateWfpModule()
        {
            // The store is read once. All callers already hold SyncObj, so this snapshot does not
            // change during the loop.
            var rules = RuleStore.GetRules();

            // Wrap the AddRule() calls in a transaction (BeginRulesTransaction/EndRulesTransaction).
            WfpModule.BeginRulesTransaction();

            // ClearRules followed by AddRule inside one transaction replaces the whole set rather
            // than diffing it. The finally closes the transaction even if an AddRule throws.
            try
            {
                // Clear old rules
                WfpModule.ClearRules();

                // Add the new rules
                foreach (NetfilterRule rule in rules.OfType<NetfilterRule>())
                {
                    // Each NetfilterRule becomes one AddRule call. Entries of other FilterRule
                    // types are skipped by OfType, and the rule's ToString serves as the
                    // description.
                    WfpModule.AddRule(
                        rule.getTargetHost(),
                        rule.getTargetProcessPath(),
                        rule.getDnsQuestionName(),
                        rule.getDnsQuestionIp(),
                        (AddressFamily)rule.AddressFamily,
                        rule.getProtocol(),
                        rule.getLocalIp().Address,
                        rule.getLocalIp().Port,
                        rule.getRemoteIp().Address,
                        rule.getRemoteIp().Port,
                        (WfpRuleAction)rule.Action,
                        rule.getBlockPolicyEnum(),
                        rule.getBlockPolicyNetworkList(),
                        rule.ToString(),
                        DorlaTorProcess.ProductName + $" rule",
                        (ushort)rule.getIpWeight());
                }
            }
            finally
            {
                // Commit all the changes in one batch, so the filter engine doesn't need to re-evaluate every rule every time
                WfpModule.EndRulesTransaction();
            }
        }

        private static List<NF_RULE_EX> PrepareDefaultAllowExtensionSet()
        {
            return new List<NF_RULE_EX>
            {
                new()
                {
                    protocol = (int)NfProtocol.Udp,
                    ip_family = (int)NfAddressFamily.InterNetwork,
                    filteringFlag = 0,
                    remoteIpAddress = IPAddress.Parse("127.0.0.1").GetAddressBytes(),
                    remoteIpAddressMask = IPAddress.Parse("255.0.0.0").GetAddressBytes(),
                },
                new()
                {
                    protocol = (int)NfProtocol.Udp,
                    ip_family = (int)NfAddressFamily.InterNetworkV6,
                    filteringFlag = 0,
                    remoteIpAddress = IPAddress.IPv6Loopback.GetAddressBytes(),
                },
            };
        }

        /// <summary>
        /// DNS set: the loopback entries, plus IPv4 UDP to remote port 53 in both directions marked
        /// NF_FILTER. It is added whenever the Dns flag is set, and Enable requests that flag.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> PrepareDnsFilterExtensionSet()
        {
            var defaultSet = PrepareDefaultAllowExtensionSet();
            defaultSet.Add(new()
            {
                protocol = (int)NfProtocol.Udp,
                direction = (int)NF_DIRECTION.NF_D_BOTH,
                ip_family = (int)NfAddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                remotePort = NfPort(53)
            });

            return defaultSet;
        }

        /// <summary>
        /// Blocks outbound UDP to ports 80 and 443 for IPv4 and IPv6 while the QUIC flag is set.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> PrepareQuicFilterExtensionSet()
        {
            return new List<NF_RULE_EX>
            {
                new()
                {
                    // Ports go through NfPort, so on a little-endian machine 443 (0x01BB) is
                    // stored as 0xBB01, which is 47873.
                    protocol = (int)NfProtocol.Udp,
                    direction = (int)NF_DIRECTION.NF_D_OUT,
                    ip_family = (int)NfAddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                    remotePort = NfPort(80)
                },
                new()
                {
                    protocol = (int)NfProtocol.Udp,
                    direction = (int)NF_DIRECTION.NF_D_OUT,
                    ip_family = (int)NfAddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                    remotePort = NfPort(443)
                },
                //ipV6
                new()
                {
                    protocol = (int)NfProtocol.Udp,
                    direction = (int)NF_DIRECTION.NF_D_OUT,
                    ip_family = (int)NfAddressFamily.InterNetworkV6,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                    remotePort = NfPort(80)
                },
                new()
                {
                    protocol = (int)NfProtocol.Udp,
                    direction = (int)NF_DIRECTION.NF_D_OUT,
                    ip_family = (int)NfAddressFamily.InterNetworkV6,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                    remotePort = NfPort(443)
                }
            };
        }

        /// <summary>
        /// Always included, because ApplyGlobalRules forces the DHCP flag. It allows IPv4 UDP
        /// inbound from port 67 to local port 68, and outbound from local port 67 to any remote
        /// port.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> PrepareDhcpFilterExtensionSet()
        {
            return new List<NF_RULE_EX>
            {
                new()
                {
                    protocol = (int)NfProtocol.Udp,
                    direction = (int)NF_DIRECTION.NF_D_IN,
                    ip_family = (int)NfAddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                    localPort = NfPort(68),
                    remotePort = NfPort(67),
                },
                new()
                {
                    protocol = (int)NfProtocol.Udp,
                    direction = (int)NF_DIRECTION.NF_D_OUT,
                    ip_family = (int)NfAddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                    localPort = NfPort(67),
                }
            };
        }

        /// <summary>
        /// Under SWGHttp, IPv4 outbound TCP to ports 443 and 80 is marked NF_FILTER.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> PrepareSwgFilterExtensionSet()
        {
            return new List<NF_RULE_EX>()
            {
                new ()
                {
                    protocol = (int)NfProtocol.Tcp,
                    direction = (int)NF_DIRECTION.NF_D_OUT,
                    ip_family = (int)NfAddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                    remotePort = NfPort(443)
                },
                new ()
                {
                    protocol = (int)NfProtocol.Tcp,
                    direction = (int)NF_DIRECTION.NF_D_OUT,
                    ip_family = (int)NfAddressFamily.InterNetwork,
                    filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                    remotePort = NfPort(80)
                }
            };
        }

        /// <summary>
        /// The loopback entries, plus IPv4 UDP marked NF_FILTER for inbound traffic from remote
        /// port 53.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> PrepareSwgDnsFilterExtensionSet()
        {
            var defaultSet = PrepareDefaultAllowExtensionSet();
            defaultSet.Add(new()
            {
                protocol = (int)NfProtocol.Udp,
                direction = (int)NF_DIRECTION.NF_D_IN,
                ip_family = (int)NfAddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                remotePort = NfPort(53)
            });

            return defaultSet;
        }

        /// <summary>
        /// Lazy iterator, so the address bytes are read only when the sequence is enumerated. Its
        /// single IPv4 entry allows both directions to the server's address and port.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> PrepareOpenVpnFilterSet(IPAddress vpnServerAddress,
            short openVpnServerPort)
        {
            yield return new NF_RULE_EX
            {
                direction = (int)NF_DIRECTION.NF_D_BOTH,
                ip_family = (int)NfAddressFamily.InterNetwork,
                remoteIpAddress = vpnServerAddress.GetAddressBytes(),
                remotePort = NfPort(openVpnServerPort),
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
            };
        }

        /// <summary>
        /// Two allow entries: the server endpoint in both directions, and traffic between the two
        /// tunnel peer addresses on any port. Each enumeration builds fresh entries, and
        /// ApplyGlobalRules enumerates once when adding and again when storing.
        /// </summary>
        private static IEnumerable<NF_RULE_EX> PrepareWireguardBypassFilterSet(IPAddress vpnServerAddress, short wgServerPort, IPAddress localWgPeerAddress, IPAddress remoteWgPeerAddress)
        {
            yield return new NF_RULE_EX
            {
                direction = (int)NF_DIRECTION.NF_D_BOTH,
                ip_family = (int)NfAddressFamily.InterNetwork,
                remoteIpAddress = vpnServerAddress.GetAddressBytes(),
                remotePort = NfPort(wgServerPort),
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
            };

            yield return new NF_RULE_EX
            {
                direction = (int)NF_DIRECTION.NF_D_BOTH,
                ip_family = (int)NfAddressFamily.InterNetwork,
                localIpAddress = localWgPeerAddress.GetAddressBytes(),
                remoteIpAddress = remoteWgPeerAddress.GetAddressBytes(),
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
            };
        }

        #endregion

        #region Driver management

        /// <summary>
        /// Rebuilds the whole driver rule list from flags and pushes it with one nfsdk_setRulesEx
        /// call. Each set flag contributes its entries, and the VPN bypass entries come from the
        /// arguments or the stored copies. State fields change only on success; on failure the
        /// previous flags and sets remain and false is returned.
        /// </summary>
        private static bool ApplyGlobalRules(
            NetfilterRulesFlags flags,
            IEnumerable<NF_RULE_EX> protocolGlobalExtensions = null,
            IEnumerable<NF_RULE_EX> openVpnGlobalExtensions = null)
        {
            Logger.Info($"New NFAPI rules flags: {flags}");
            lock (SyncObj)
            {
                // DHCP is forced on, so flags never equal None, and the first call always reaches
                // the driver. Example: SetQuicEnabled(true) starting from None requests QUIC|DHCP.
                flags |= NetfilterRulesFlags.DHCP;
                // Unchanged flags return early even when new extension sets were passed, so a
                // changed endpoint is not applied while the same flags stay active.
                if (_currentNfRulesFlags == flags)
                {
                    Logger.Debug($"NFAPI flags are the same: {_currentNfRulesFlags} / {flags}");
                    return true;
                }

                Logger.Debug($"New NFAPI flags: {flags}");
                protocolGlobalExtensions ??= _wireguardExtensions?.ToList();
                openVpnGlobalExtensions ??= _openVpnExtensions?.ToList();
                var newRules = new List<NF_RULE_EX>();
                ApplyExtensionGlobalRules(NetfilterRulesFlags.DHCP, PrepareDhcpFilterExtensionSet());
                ApplyExtensionGlobalRules(NetfilterRulesFlags.SWGHttp, PrepareSwgFilterExtensionSet());
                ApplyExtensionGlobalRules(NetfilterRulesFlags.SWGDns, PrepareSwgDnsFilterExtensionSet());
                // The WireGuard and OpenVPN sets come from the caller, or from the last applied
                // sets when the caller passes null and the flag stays set.
                ApplyExtensionGlobalRules(NetfilterRulesFlags.WireguardBypass, protocolGlobalExtensions);
                ApplyExtensionGlobalRules(NetfilterRulesFlags.OpenVPNBypass, openVpnGlobalExtensions);
                ApplyExtensionGlobalRules(NetfilterRulesFlags.Dns, PrepareDnsFilterExtensionSet());
                ApplyExtensionGlobalRules(NetfilterRulesFlags.QUIC, PrepareQuicFilterExtensionSet());
                // The array holds entries in the order the calls above append them: DHCP, SWG
                // HTTP, SWG DNS, WireGuard, OpenVPN, DNS, QUIC.
                var nfStatus = NFAPI.nfsdk_setRulesEx(newRules.ToArray());
                if (nfStatus == NF_STATUS.NF_STATUS_SUCCESS)
                {
                    Logger.Info($"New NFAPI rules applied.");
                    _currentNfRulesEx = newRules;
                    _currentNfRulesFlags = flags;
                    // A bypass set is kept only while its flag stays on. Dropping the flag forgets
                    // its entries, so a later enable must pass them again.
                    _wireguardExtensions = flags.HasFlag(NetfilterRulesFlags.WireguardBypass) ? protocolGlobalExtensions?.ToList() : null;
                    _openVpnExtensions = flags.HasFlag(NetfilterRulesFlags.OpenVPNBypass) ? openVpnGlobalExtensions?.ToList() : null;
                    return true;
                }

                Logger.Error($"Failed to set new NFAPI rules. nfStatus: {nfStatus}");
                return false;

                // Local function that captures flags and newRules. A set flag with a null set,
                // such as a bypass flag with nothing stored, adds nothing.
                void ApplyExtensionGlobalRules(NetfilterRulesFlags flag, IEnumerable<NF_RULE_EX> globalExtensions)
                {
                    if (flags.HasFlag(flag) && globalExtensions != null)
                    {
                        Logger.Debug($"Adding NF rules for {flag}");
                        newRules.AddRange(globalExtensions);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the store to the WFP module, requests the Dns flag in the driver rules, then
        /// switches the module on. The chained assignment yields true, so _isEnabled becomes true
        /// whatever ApplyGlobalRules returned.
        /// </summary>
        private static void Enable()
        {
            UpdateWfpModule();

            // Make sure that the DNS is also set to true, so we don't accidentaly lose it
            ApplyGlobalRules(_currentNfRulesFlags | NetfilterRulesFlags.Dns, null);

            _isEnabled = WfpModule.Enabled = true;

            Logger.Info("Netfilter enabled");
        }

        /// <summary>
        /// A simple method for disabling the WFP module.
        /// </summary>
        private static void Disable()
        {
            // Only the WFP module is switched off. The driver rule flags, Dns included, stay as
            // they were, and the store keeps its rules.
            WfpModule.Enabled = false;
            _isEnabled = false;

            Logger.Info("Netfilter disabled");
        }

        /// <summary>
        /// Check if the rules has no difference from default one rules
        /// </summary>
        /// <returns>TRUE only if no rules different from default one</returns>
        internal static bool HasNoCustomRules()
        {
            // Find rules that are not in the default ones
            return !RuleStore.GetRules().Except<FilterRule>(DefaultRules).Any();
        }

        #endregion

        #region Helpers

        private static void LogCurrentRules()
        {
            // The lambda defers building the joined dump until NLog finds Info enabled on this
            // logger.
            NfLogger.Info(() => string.Join(Environment.NewLine, RuleStore.GetRules().Select(r => r.ToString())));
        }

        public static NetworkInterface GetVpnInterface()
        {
            lock (SyncObj)
            {
                // The lock only orders access; the stored object itself is returned.
                return _networkInterface;
            }
        }

        public static void SetVpnInterface(NetworkInterface value)
        {
            lock (SyncObj)
            {
                _networkInterface = value;
            }
        }

        /// <summary>
        /// Swaps a host-order port into network byte order for NF_RULE_EX. On a little-endian
        /// machine, 53 (0x0035) becomes 0x3500, or 13568. Port 51820 arrives as short -13716
        /// (0xCA6C) and becomes 0x6CCA, or 27850.
        /// </summary>
        private static ushort NfPort(short port)
        {
            return ( ushort )IPAddress.HostToNetworkOrder(port);
        }

        #endregion

        public static bool GetQuicEnabled()
        {
            // Reads the applied QUIC flag, which is set while the UDP 80/443 block entries are in
            // the driver set.
            lock (SyncObj) return (_currentNfRulesFlags & NetfilterRulesFlags.QUIC) != 0;
        }

        /// <summary>
        /// Changes the QUIC flag directly without touching _quicReferenceCount. EnableQuic and
        /// DisableQuic call it only on their step from 0 to 1 and from 1 to 0.
        /// </summary>
        public static void SetQuicEnabled(bool value)
        {
            lock (SyncObj)
            {
                if ((_currentNfRulesFlags & NetfilterRulesFlags.QUIC) != 0 == value)
                    return;

                if (value)
                {
                    Logger.Info("Enabling QUIC nfapi rules");
                    ApplyGlobalRules(_currentNfRulesFlags | NetfilterRulesFlags.QUIC, null);
                }
                else
                {
                    Logger.Info("Disabling QUIC nfapi rules");
                    ApplyGlobalRules(_currentNfRulesFlags & ~NetfilterRulesFlags.QUIC, null);
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the redirector reports failure; SyncObj is not
        /// taken.
        /// </summary>
        public static void EnableDnsRedirection(IPEndPoint address)
        {
            var isSuccessful = _dnsRedirector.Enable(address);
            if (!isSuccessful)
            {
                throw new InvalidOperationException($"Failed to enable DNS redirection to {address}");
            }
        }

        /// <summary>
        /// Same failure handling for turning redirection off.
        /// </summary>
        public static void DisableDnsRedirection()
        {
            var isSuccessful = _dnsRedirector.Disable();
            if (!isSuccessful)
            {
                throw new InvalidOperationException($"Failed to disable DNS redirection");
            }
        }

        #endregion
    }
}
