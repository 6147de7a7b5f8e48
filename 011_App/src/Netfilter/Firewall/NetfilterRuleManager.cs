/*
 * Keeps two filtering layers in step through static state guarded by one lock: a store of labeled
 * rules that is written in full to the WFP module, and a flat NF_RULE_EX list built from flag bits
 * and handed to the netfilter SDK. Initialize starts the SDK with StartNetfilterDriver as a
 * callback, then seeds the store with the persistent default rules, which switches filtering on.
 * ApplyRules, the Remove methods and ApplyAllowRules (which rolls back on failure) rewrite the WFP
 * rule set, and filtering is switched off once only defaults remain. Reference-counted
 * Acquire/Release pairs, the VPN bypass switches and host firewall updates change flag bits.
 * SetRulesFlags then rebuilds the NFAPI list and pushes it only when it differs from the last list
 * the SDK accepted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DnsNames;
using DnsRedirection;
using DnsReplaceRules;
using EventReporting;
using Failures;
using FirewallRuleParsing;
using HostFirewall;
using MetadataLabels;
using Networking;
using NetworkFilterCache;
using NetworkFilterResults;
using NetworkFilterRules;
using Newtonsoft.Json;
using nfapinet;
using NLog;
using PortRanges;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Service.NetworkFiltering;
using ApplyResult = global::FirewallResults.ApplyResult;
using WfpRuleAction = DorlaTor.Core.WfpModuleApi.WfpRuleAction;
using PortRange = PortRanges.PortRange;
using ProtocolType = System.Net.Sockets.ProtocolType;

namespace Netfilter.Firewall;

/// <summary>
///     <see cref="NetfilterRuleManager" /> responsibilities:
///     1. Wrap the netfilter SDK functionality
///     2. Maintain SWG, QUIC and OpenVPN related reference counters
///     3. Maintain knowledge about the current filtering rules
///     4. Build OpenVpn and WireGuard rules
/// </summary>
public static partial class NetfilterRuleManager
{
    /// <summary>
    /// Separate named logger: store dumps and DNS lookup results go here rather than to the class
    /// logger.
    /// </summary>
    private static readonly Logger NetfilterLogger = LogManager.GetLogger("netfilter");
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Shared with the NetfilterEventHandlerProxy built below; WriteCurrentRulesToWfpModule mirrors
    /// its FilterRule entries to WFP.
    /// </summary>
    private static readonly FirewallRuleStore RuleStore = new();

    private static readonly List<FilterRule> DefaultPersistentRules = [
        CreateAllowRule(IPAddress.Any, 0, "self-allow-rules", DorlaTorProcess.ExePath),
        CreateAllowRule(IPAddress.Any, 0, "self-allow-rules", Utils.GetUiExePath()),
        CreateAllowRule(IPAddress.Loopback, 0, "self-allow-rules"),
        CreateAllowRule(IPAddress.IPv6Loopback, 0, "self-allow-rules"),
        new FilterRule
        {
            Protocol = NfProtocol.Tcp,
            AddressFamily = NfAddressFamily.InterNetwork,
            Subnets = IpSubnet.PrivateRangesV4(),
            Name = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe"),
            Action = NfRuleAction.Allow,
            Description = "KillSwitch_persistent",
        },
        new FilterRule
        {
            Protocol = NfProtocol.Tcp,
            AddressFamily = NfAddressFamily.InterNetworkV6,
            Subnets = IpSubnet.PrivateRangesV6(),
            Name = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe"),
            Action = NfRuleAction.Allow,
            Description = "KillSwitch_persistent",
        },
        new FilterRule
        {
            Protocol = NfProtocol.Unspecified,
            AddressFamily = NfAddressFamily.Unspecified,
            Name = DorlaTorProcess.OpenVpnExePath,
            Action = NfRuleAction.Allow,
            Description = "KillSwitch_persistent",
        },
        new FilterRule {
            Protocol = NfProtocol.Udp,
            LocalPort = 68,
            RemotePort = 67,
            Action = NfRuleAction.Allow,
            Description = "KillSwitch_persistent",
        },
        new FilterRule {
            Protocol = NfProtocol.Udp,
            LocalPort = 67,
            RemotePort = 68,
            Action = NfRuleAction.Allow,
            Description = "KillSwitch_persistent",
        },
    ];
    /// <summary>
    /// WFP module wrapper; ActivateNetfiltering and DeactivateNetfiltering toggle its Enabled
    /// switch.
    /// </summary>
    private static readonly DorlaTor.Core.WfpModuleApi.WfpModuleApi WfpApi = new("");
    /// <summary>
    /// Guards every mutable static below. A C# lock is reentrant on the same thread, so property
    /// setters and Acquire methods can call SetRulesFlags, which takes it again, without
    /// deadlocking.
    /// </summary>
    private static readonly object LocalLock = new object();
    /// <summary>
    /// Nesting counters: the first acquire sets the feature's flag bit, and the release that brings
    /// the count back to zero clears it.
    /// </summary>
    private static int _swgRefCount = 0;
    private static int _swgDnsRefCount = 0;
    /// <summary>
    /// True between ActivateNetfiltering and DeactivateNetfiltering, matching the value last given
    /// to WfpApi.Enabled.
    /// </summary>
    private static bool _netfilteringEnabled = false;
    /// <summary>
    /// Flags of the last list that nfsdk_setRulesEx accepted. It stays None until the first
    /// success, which UpdateHostRules and ClearHostRules test before they reapply.
    /// </summary>
    private static NetfilterRulesFlags _currentRulesFlags = NetfilterRulesFlags.None;
    /// <summary>
    /// Last list the SDK accepted; SetRulesFlags compares new lists against it so it can skip the
    /// kernel call.
    /// </summary>
    private static List<NF_RULE_EX> _lastNfRules = new();
    private static List<short> _swgCustomPorts = new();
    /// <summary>
    /// Lazily evaluated sequences kept so every later SetRulesFlags call, whatever triggered it,
    /// re-emits the VPN bypass rules while their flag is set; null while the bypass is off.
    /// </summary>
    private static IEnumerable<NF_RULE_EX> _wgRules = null;
    private static IEnumerable<NF_RULE_EX> _ovpnRules = null;
    private static NetworkInterface _vpnNetworkInterface = null;
    private static bool _netfilterInitialized = false;
    private static bool _wfpInitialized = false;
    private static DnsRedirector _dnsRedirector = null;
    private static int _quicRefCount;
    private static int _ovpnRefCount = 0;
    /// <summary>
    /// Parsed host firewall rules, plus the JSON of the models they came from, which
    /// UpdateHostRules uses as a change fingerprint.
    /// </summary>
    private static IReadOnlyList<FirewallRules.FirewallRule> _hfRules = Array.Empty<FirewallRules.FirewallRule>();
    private static string _hfRulesJson = string.Empty;
    /// <summary>
    /// Handler given to nfsdk_init; it wraps the same RuleStore and exposes the DnsRedirector used
    /// by the DNS redirection methods.
    /// </summary>
    private static readonly nfapinet.NF_EventHandler NfEventHandler = new NetfilterEventHandlerProxy(RuleStore);

    /// <summary>
    /// Static field initializers run in textual order before this body, so NfEventHandler already
    /// exists when its DnsRedirector is read here.
    /// </summary>
    static NetfilterRuleManager()
    {
        _dnsRedirector = (NfEventHandler as NetfilterEventHandlerProxy).DnsRedirector;
    }

    /// <summary>
    /// Host Firewall rules last received from the control plane
    /// </summary>
    public static IReadOnlyList<FirewallRules.FirewallRule> GetHostRules()
    {
        // The list is replaced as a whole on update and never changed in place here, so returning
        // the reference under the lock is enough.
        lock (LocalLock)
        {
            return _hfRules;
        }
    }

    /// <summary>
    /// Applies Host Firewall rules coming from the control plane.
    /// </summary>
    public static void UpdateHostRules(IReadOnlyList<FirewallModels.FirewallRule> rules)
    {
        // The serialized form is the equality key. A null list becomes an empty string, which
        // equals the initial fingerprint, so a null sent before any rules arrive changes nothing.
        var json = rules != null ? JsonConvert.SerializeObject(rules) : string.Empty;
        lock (LocalLock)
        {
            // Ordinal comparison of the two JSON strings; any difference, even in order, counts as
            // a new ruleset.
            if (string.Equals(_hfRulesJson, json, StringComparison.Ordinal))
            {
                // Same ruleset as the last sync
                return;
            }

            // Parsing only happens once the fingerprint has changed.
            var parsed = FirewallRuleParser.ParseRules(rules);
            _hfRules = parsed;
            _hfRulesJson = json;
            Logger.Info($"[HostFirewall] Rules updated: {parsed.Count} accepted. " +
                        $"Names: [{string.Join(", ", parsed.Select(r => "\"" + r.Name + "\""))}]");
            // Before the first successful SetRulesFlags the flags are None and nothing is pushed;
            // the next SetRulesFlags call reads the new list through GetHostRules anyway.
            if (_currentRulesFlags != NetfilterRulesFlags.None)
            {
                SetRulesFlags(_currentRulesFlags);
            }
        }
    }

    /// <summary>
    /// Drops any cloud provided rules, e.g. after the agent was signed out
    /// </summary>
    public static void ClearHostRules()
    {
        lock (LocalLock)
        {
            // Already empty: skip the log line and the re-push.
            if (_hfRules.Count == 0 && _hfRulesJson.Length == 0)
            {
                return;
            }

            _hfRules = Array.Empty<FirewallRules.FirewallRule>();
            _hfRulesJson = string.Empty;
            Logger.Info("[HostFirewall] Rules cleared");
            if (_currentRulesFlags != NetfilterRulesFlags.None)
            {
                SetRulesFlags(_currentRulesFlags);
            }
        }
    }

    /// <summary>
    /// Starts the NFAPI driver service and waits until it is running.
    /// </summary>
    private static void StartNetfilterDriver(string driverName)
    {
        // Walks the service state. Running returns at once; StopPending waits up to 120000 ms (two
        // minutes) for Stopped; Stopped starts the service; then every path must reach Running
        // within another two minutes. Each failed wait or start throws ServiceException with the
        // current state in its message.
        Logger.Info($"{driverName} driver service startup sequence started.");

        if (ServiceHelper.CheckServiceState(driverName, ServiceAPIHelper.ServiceState.Running))
        {
            Logger.Info($"{driverName} driver service is in Running state, no need to start");
            return;
        }

        // A service that is still stopping has to finish first, so it falls through into the
        // Stopped branch below and is started there.
        if (ServiceHelper.CheckServiceState(driverName,
                ServiceAPIHelper.ServiceState.StopPending))
        {
            Logger.Info($"{driverName} service is in StopPending state, waiting for it to stop...");
            if (!ServiceHelper.WaitServiceStateEx(driverName,
                    new List<ServiceAPIHelper.ServiceState>
                    {
                        ServiceAPIHelper.ServiceState.Stopped,
                    },
                    120000))
            {
                throw new ServiceException(
                    $"Failed waiting for {driverName} service to be in Stopped state. " +
                    $"Current service state: {ServiceHelper.GetServiceState(driverName)}");
            }
        }

        // Other states, such as a pending start, skip this branch and go straight to the wait for
        // Running.
        if (ServiceHelper.CheckServiceState(driverName,
                ServiceAPIHelper.ServiceState.Stopped))
        {
            Logger.Info($"{driverName} service is in Stopped state, starting...");
            if (!ServiceHelper.StartServiceByName(driverName))
            {
                throw new ServiceException(
                    $"Failed to start {driverName} service. " +
                    $"Current service state: {ServiceHelper.GetServiceState(driverName)}");
            }
        }

        // Also confirms the start issued above actually completed.
        if (!ServiceHelper.WaitServiceRunning(driverName, 120000))
        {
            throw new ServiceException(
                $"Driver {driverName} is not running, cannot start network filtering. " +
                $"Current service state: {ServiceHelper.GetServiceState(driverName)}");
        }
    }

    /// <summary>
    /// Stops nothing and only logs, so the driver service keeps whatever state it is in.
    /// </summary>
    private static void StopNetfilterDriver(string driverName)
    {
        // The NFAPI driver has to stay initialized
        Logger.Info($"Stopping driver service is disabled");
    }

    /// <summary>
    /// returns SWG custom rules state
    /// </summary>
    private static bool SwgCustomRulesState
    {
        get
        {
            lock (LocalLock)
            {
                return (_currentRulesFlags & NetfilterRulesFlags.SWGHttp) != 0;
            }
        }
        set
        {
            lock (LocalLock)
            {
                // Acts only on a real change. SetRulesFlags rebuilds the NFAPI list first, and
                // then the SDK's TCP protocol-filter proxy switch is set to the same value.
                var swgCustomRulesAreEnabled = (_currentRulesFlags & NetfilterRulesFlags.SWGHttp) != 0;
                if (swgCustomRulesAreEnabled != value)
                {
                    if (value)
                    {
                        Logger.Info("Enabling SWG nfapi rules");
                        SetRulesFlags(_currentRulesFlags | NetfilterRulesFlags.SWGHttp);
                    }
                    else
                    {
                        Logger.Info("Disabling SWG nfapi rules");
                        SetRulesFlags(_currentRulesFlags & ~NetfilterRulesFlags.SWGHttp);
                    }

                    nfapinet.NFAPI.ProxyToProtocolFiltersTcp = value;
                }
            }
        }
    }

    /// <summary>
    /// returns SWG DNS process state
    /// </summary>
    private static bool SwgDnsState
    {
        get
        {
            lock (LocalLock)
            {
                return (_currentRulesFlags & NetfilterRulesFlags.SWGDns) != 0;
            }
        }
        set
        {
            lock (LocalLock)
            {
                // Same pattern as the SWG HTTP setter, with the SWGDns bit and the SDK's UDP
                // protocol-filter proxy switch.
                var isEnabled = (_currentRulesFlags & NetfilterRulesFlags.SWGDns) != 0;
                if (isEnabled != value)
                {
                    if (value)
                    {
                        Logger.Info("Enabling SWG DNS nfapi rules");
                        SetRulesFlags(_currentRulesFlags | NetfilterRulesFlags.SWGDns);
                    }
                    else
                    {
                        Logger.Info("Disabling SWG DNS nfapi rules");
                        SetRulesFlags(_currentRulesFlags & ~NetfilterRulesFlags.SWGDns);
                    }

                    nfapinet.NFAPI.ProxyToProtocolFiltersUdp = value;
                }
            }
        }
    }

    /// <summary>
    /// Starts the SDK with the shared event handler and StartNetfilterDriver. Errors reported
    /// through the failure callback are logged and sent to the event reporter as a start-failure
    /// event. Returns true only for NF_STATUS_SUCCESS.
    /// </summary>
    private static bool InitializeNetfilter(EventReporterBase eventReporter)
    {
        NF_STATUS nfStatus;
        try
        {
            nfStatus = nfapinet.NFAPI.nfsdk_init(
                DorlaTorProcess.NetfilterServiceName,
                NfEventHandler,
                StartNetfilterDriver,
                (ex, result) =>
                {
                    Logger.Error(ex, "Failed to initialize netfilter");
                    eventReporter.ReportEvent(
                        DorlaTor.Core.EventReporter.ReportingEvent.BuildNetfilterEventFailedToStart(ex.Message));
                });
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to initialize netfilter due to unexpected exception.");
            // An exception escaping nfsdk_init is mapped to NOT_INITIALIZED, so the status check
            // below handles it like any other failed status.
            nfStatus = NF_STATUS.NF_STATUS_NOT_INITIALIZED;
        }

        if (nfStatus != NF_STATUS.NF_STATUS_SUCCESS)
        {
            Logger.Error("Failed to initialize netfilter. Status: " + nfStatus);
        }

        return nfStatus == NF_STATUS.NF_STATUS_SUCCESS;
    }

    /// <summary>
    /// Returns what WfpApi.Initialize reported. The default rules are applied even when that is
    /// false, and an exception from the rule step alone leaves an earlier true result unchanged.
    /// </summary>
    private static bool InitializeWfpModule()
    {
        bool initialized = false;
        try
        {
            initialized = WfpApi.Initialize();
            if (!initialized)
            {
                Logger.Warn("Failed to initialize WFP module");
            }
            else
            {
                Logger.Info("WFP module initialized successfully");
            }

            // Prepending puts the defaults ahead of anything already stored. On a fresh start the
            // store goes from empty to non-empty, so ApplyRules calls ActivateNetfiltering, which
            // writes the store to WFP, installs the first NFAPI list and enables WFP.
            ApplyRules(DefaultPersistentRules, true);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to initialize WFP module due to unexpected exception.");
        }

        return initialized;
    }

    /// <summary>
    /// Initializes the netfilter driver and the WFP module
    /// </summary>
    public static bool Initialize(EventReporterBase eventReporter)
    {
        // Both steps run even when the first fails; the result is true only if both succeeded.
        _netfilterInitialized = InitializeNetfilter(eventReporter);
        _wfpInitialized = InitializeWfpModule();
        return _netfilterInitialized && _wfpInitialized;
    }

    /// <summary>
    /// Rules that let the UI process bypass filtering
    /// </summary>
    private static IEnumerable<NF_RULE_EX> ForceFilteredUiProcessNfRules()
    {
        // Iterator body: the path lookup, the length check and the warning run each time the
        // sequence is enumerated, which SetRulesFlags does on every call.
        var uiExePath = DorlaTor.Core.Utils.GetUiExePath();

        // A process mask has to fit netfilter's MAX_PATH bound (260, including
        // the NUL terminator); otherwise the UI stays under filtering.
        if (string.IsNullOrEmpty(uiExePath) || uiExePath.Length >= 260)
        {
            Logger.Warn($"Keeping the UI process under filtering: its path is unusable as a netfilter process mask ('{uiExePath}')");
            yield break;
        }

        // Allows any protocol and address in both directions, matched only by process path, with
        // one rule per IP family. Example: a 259-character path leaves room for the terminator and
        // yields both rules; a 260-character path ends the sequence empty.
        var ipv4Rule = new NF_RULE_EX
        {
            direction = (byte)NF_DIRECTION.NF_D_BOTH,
            ip_family = (ushort)AddressFamily.InterNetwork,
            processName = uiExePath,
            filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
        };

        var ipv6Rule = new NF_RULE_EX
        {
            direction = (byte)NF_DIRECTION.NF_D_BOTH,
            ip_family = (ushort)AddressFamily.InterNetworkV6,
            processName = uiExePath,
            filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW
        };

        yield return ipv4Rule;
        yield return ipv6Rule;
    }

    /// <summary>
    /// NFAPI rules (IPv4 and IPv6) that allow local loopback UDP communication
    /// </summary>
    private static List<NF_RULE_EX> AlwaysAllowLocalhostNfRules()
    {
        return new List<NF_RULE_EX>
        {
            new NF_RULE_EX
            {
                protocol = (int)ProtocolType.Udp,
                ip_family = (ushort)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                remoteIpAddress = IPAddress.Parse("127.0.0.1").GetAddressBytes(),
                remoteIpAddressMask = IPAddress.Parse("255.0.0.0").GetAddressBytes(),
            },
            new NF_RULE_EX
            {
                protocol = (int)ProtocolType.Udp,
                ip_family = (ushort)AddressFamily.InterNetworkV6,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                remoteIpAddress = IPAddress.IPv6Loopback.GetAddressBytes()
            },
        };
    }

    private static IEnumerable<NF_RULE_EX> DorlaTorDnsOverrideNfRules()
    {
        // The loopback UDP allows come first in the list, followed by an NF_FILTER rule for IPv4
        // UDP with remote port 53 in both directions.
        var rules = AlwaysAllowLocalhostNfRules();
        rules.Add(new NF_RULE_EX
        {
            protocol = (int)ProtocolType.Udp,
            direction = (byte)NF_DIRECTION.NF_D_BOTH,
            ip_family = (ushort)AddressFamily.InterNetwork,
            filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
            remotePort = NetByteOrder(53),
        });

        return rules;
    }

    /// <summary>
    /// IPv4 only: inbound UDP from remote 67 to local 68, and outbound UDP from local 67 to any
    /// remote port.
    /// </summary>
    private static IEnumerable<NF_RULE_EX> VpnDhcpWorkRules()
    {
        return new List<NF_RULE_EX>
        {
            // allow DHCP communication
            new()
            {
                protocol = (int)ProtocolType.Udp,
                direction = (byte)NF_DIRECTION.NF_D_IN,
                ip_family = (ushort)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                localPort = NetByteOrder(68),
                remotePort = NetByteOrder(67),
            },
            new()
            {
                protocol = (int)ProtocolType.Udp,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
                localPort = NetByteOrder(67),
            },
        };
    }

    /// <summary>
    /// Starts with remote ports 443 and 80 and appends one rule per learned custom port, in stored
    /// order, with repeats kept. Example: _swgCustomPorts = [8080, 443] gives four outbound IPv4
    /// TCP NF_FILTER rules, for 443, 80, 8080 and 443. It reads _swgCustomPorts, so it runs under
    /// LocalLock, as it does inside SetRulesFlags.
    /// </summary>
    private static IEnumerable<NF_RULE_EX> SwgHttpCustomPortsRules()
    {
        var rules = new List<NF_RULE_EX>
        {
            new()
            {
                protocol = (int)ProtocolType.Tcp,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                remotePort = NetByteOrder(443),
            },
            new()
            {
                protocol = (int)ProtocolType.Tcp,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                remotePort = NetByteOrder(80),
            },
        };

        // Each learned port is converted the same way as the fixed ones, so ports above 32767
        // stored as negative shorts still come out right.
        foreach (var port in _swgCustomPorts)
        {
            rules.Add(new NF_RULE_EX
            {
                protocol = (int)ProtocolType.Tcp,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
                remotePort = NetByteOrder(port),
            });
        }

        return rules;
    }

    /// <summary>
    /// Same loopback allows, then inbound IPv4 UDP with remote port 53 marked NF_FILTER.
    /// </summary>
    private static IEnumerable<NF_RULE_EX> DnsSwgDnsWorkRules()
    {
        var rules = AlwaysAllowLocalhostNfRules();
        rules.Add(new NF_RULE_EX
        {
            protocol = (int)ProtocolType.Udp,
            direction = (byte)NF_DIRECTION.NF_D_IN,
            ip_family = (ushort)AddressFamily.InterNetwork,
            filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
            remotePort = NetByteOrder(53),
        });

        return rules;
    }

    private static IEnumerable<NF_RULE_EX> QUICRules()
    {
        // Four NF_BLOCK rules: outbound UDP to remote ports 80 and 443, each for IPv4 and for
        // IPv6.
        return new List<NF_RULE_EX>
        {
            // QUIC HTTP
            new()
            {
                protocol = (int)ProtocolType.Udp,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                remotePort = NetByteOrder(80),
            },

            // QUIC HTTPS
            new()
            {
                protocol = (int)ProtocolType.Udp,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                remotePort = NetByteOrder(443),
            },
            
            // QUIC HTTP (IPv6)
            new()
            {
                protocol = (int)ProtocolType.Udp,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)AddressFamily.InterNetworkV6,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                remotePort = NetByteOrder(80),
            },

            // QUIC HTTPS (IPv6)
            new()
            {
                protocol = (int)ProtocolType.Udp,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)AddressFamily.InterNetworkV6,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK,
                remotePort = NetByteOrder(443),
            },
        };
    }

    /// <summary>
    /// Filter all traffic except of traffic to VPN server
    /// </summary>
    private static IEnumerable<NF_RULE_EX> OvpnBypassNfRules(
        IPAddress vpnServerAddress,
        short openVpnServerPort)
    {
        // One IPv4 allow in both directions for the server address and port. Because this is an
        // iterator, SetRulesFlags rebuilds the rule each time it enumerates _ovpnRules.
        yield return new NF_RULE_EX
        {
            direction = (byte)NF_DIRECTION.NF_D_BOTH,
            ip_family = (ushort)AddressFamily.InterNetwork,
            remoteIpAddress = vpnServerAddress.GetAddressBytes(),
            remotePort = NetByteOrder(openVpnServerPort),
            filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
        };
    }

    /// <summary>
    /// Filter all traffic except of traffic to VPN server and local IPs
    /// </summary>
    private static IEnumerable<NF_RULE_EX> WireGuardBypassNfRules(
        IPAddress vpnServerAddress,
        short wgServerPort,
        IPAddress localWgPeerAddress,
        IPAddress remoteWgPeerAddress)
    {
        // Allows the tunnel endpoint, meaning the server address and port.
        yield return new NF_RULE_EX
        {
            direction = (byte)NF_DIRECTION.NF_D_BOTH,
            ip_family = (ushort)AddressFamily.InterNetwork,
            remoteIpAddress = vpnServerAddress.GetAddressBytes(),
            remotePort = NetByteOrder(wgServerPort),
            filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
        };
        // Allows any traffic, on any port, between the local and remote tunnel peer addresses.
        yield return new NF_RULE_EX
        {
            direction = (byte)NF_DIRECTION.NF_D_BOTH,
            ip_family = (ushort)AddressFamily.InterNetwork,
            localIpAddress = localWgPeerAddress.GetAddressBytes(),
            remoteIpAddress = remoteWgPeerAddress.GetAddressBytes(),
            filteringFlag = (uint)NF_FILTERING_FLAG.NF_ALLOW,
        };
    }

    /// <summary>
    /// Converts a host-order port into network order through the short overload. Example on a
    /// little-endian host: 443 is 0x01BB, which swaps to 0xBB01 and reads as ushort 47873. A port
    /// above 32767 survives its earlier cast to short: 51820 (0xCA6C) becomes short -13716, swaps
    /// to 0x6CCA and reads as 27850, the network-order form of 51820.
    /// </summary>
    private static ushort NetByteOrder(short value)
    {
        return (ushort)IPAddress.HostToNetworkOrder(value);
    }

    /// <summary>
    /// Assign new netfilter rules flags. Will not touch netfilter if the resulting rule set is unchanged.
    /// </summary>
    /// <remarks>
    /// Will apply the "nfapi flags" as well as "default rules"
    /// </remarks>
    private static bool SetRulesFlags(
        NetfilterRulesFlags flags,
        IEnumerable<NF_RULE_EX> providedWgRules = null,
        IEnumerable<NF_RULE_EX> providedOvpnRules = null)
    {
        Logger.Info($"New NFAPI rules flags: {flags}");

        lock (LocalLock)
        {
            // add flags common to all rule sets
            flags |= NetfilterRulesFlags.DHCP;
            // These three bits are forced on in every call, so callers that clear bits can never
            // drop them, and they are also stored in _currentRulesFlags.
            flags |= NetfilterRulesFlags.HostFirewall;

            // add UI process bypass flag always
            flags |= NetfilterRulesFlags.AgentProcessesBypass;

            Logger.Trace($"New NFAPI flags: {flags}");

            var newRules = new List<NF_RULE_EX>();

            // Appends a block only when its bit is set and the sequence is not null. The order of
            // the calls below fixes the order of the rules in the list handed to the SDK.
            void AddRules(NetfilterRulesFlags nfapiRulesFlags, IEnumerable<NF_RULE_EX> ruleToAdd)
            {
                if (flags.HasFlag(nfapiRulesFlags) && ruleToAdd != null)
                {
                    Logger.Trace($"Adding NF rules for {nfapiRulesFlags}");
                    newRules.AddRange(ruleToAdd);
                }
            }

            // always add default rules
            AddRules(NetfilterRulesFlags.AgentProcessesBypass, ForceFilteredUiProcessNfRules());
            AddRules(NetfilterRulesFlags.DHCP, VpnDhcpWorkRules());

            // GetHostRules takes LocalLock again, which works because the lock is reentrant.
            AddRules(NetfilterRulesFlags.HostFirewall, RuleTranslator.BuildFirewallRules(GetHostRules()));

            // for SWG custom rules depend upon custom HTTP ports set
            AddRules(NetfilterRulesFlags.SWGHttp, SwgHttpCustomPortsRules());

            // for SWG DNS arm those rules are needed
            AddRules(NetfilterRulesFlags.SWGDns, DnsSwgDnsWorkRules());

            // for WireGuard bypass, the set of rules depend on the "bypass parameters".
            AddRules(
                NetfilterRulesFlags.WireguardBypass,
                providedWgRules ?? _wgRules);

            // for OpenVpn bypass, the set of rules depend on the "bypass parameters"
            AddRules(
                NetfilterRulesFlags.OpenVPNBypass,
                providedOvpnRules ?? _ovpnRules);

            // The Dns bit comes from ActivateNetfiltering and the QUIC bit from SetQuicEnabled.
            AddRules(NetfilterRulesFlags.Dns, DorlaTorDnsOverrideNfRules());
            AddRules(NetfilterRulesFlags.QUIC, QUICRules());

            // Compares element by element using NF_RULE_EX equality. An identical list returns
            // true without calling the SDK and leaves the stored flags as they are.
            if (newRules.SequenceEqual(_lastNfRules))
            {
                Logger.Trace($"NFAPI rule set unchanged ({newRules.Count} rules); skipping kernel update");
                return true;
            }

            // On success the list and the flags are recorded together. On failure both keep their
            // earlier values, so the next call compares against what the SDK last accepted.
            var nfStatus = nfapinet.NFAPI.nfsdk_setRulesEx(newRules.ToArray());
            if (nfStatus == NF_STATUS.NF_STATUS_SUCCESS)
            {
                Logger.Info("New NFAPI rules applied.");
                _lastNfRules = newRules;
                _currentRulesFlags = flags;
                return true;
            }

            Logger.Error($"Failed to set new NFAPI rules. nfStatus: {nfStatus}");
            return false;
        }
    }

    private static void ActivateNetfiltering()
    {
        // The store is written before WFP is enabled. If the write throws, the exception
        // propagates and filtering stays off.
        WriteCurrentRulesToWfpModule();
        
        // add flag that allows sending DNS requests out on port 53, so that
        // DNS redirect could be enabled later on-fly without the need
        // to re-apply current ruleset
        SetRulesFlags(_currentRulesFlags | NetfilterRulesFlags.Dns);

        // Enabled only after both layers hold the current rules.
        WfpApi.Enabled = true;
        _netfilteringEnabled = true;
        Logger.Info("Netfilter enabled");
    }

    private static void DeactivateNetfiltering()
    {
        // Only switches WFP off. The store and the NFAPI list stay as they are, so a later
        // ApplyRules can reactivate with the same rules.
        WfpApi.Enabled = false;
        _netfilteringEnabled = false;
        Logger.Info("Netfilter disabled");
    }

    private static void LogCurrentRules()
    {
        // The lambda delays building the dump until NLog finds the Info level enabled for this
        // logger.
        NetfilterLogger.Info(() =>
        {
            var lines = RuleStore.RulesArray().Select(r => r.ToString());
            return string.Join(Environment.NewLine, lines);
        });
    }

    /// <summary>
    /// Replaces the whole WFP rule set with the store's FilterRule entries inside one transaction.
    /// Other ILabeled kinds, such as DNS replace rules, are not sent. Exceptions are logged and
    /// rethrown, and EndRulesTransaction runs in every case.
    /// </summary>
    private static void WriteCurrentRulesToWfpModule()
    {
        // A snapshot, so the loop works on a fixed array.
        var rules = RuleStore.RulesArray();
        WfpApi.BeginRulesTransaction();
        try
        {
            WfpApi.ClearRules();
            foreach (var rule in rules.OfType<FilterRule>())
            {
                // The port ranges are sent as min/max pairs, and any action other than Allow maps
                // to Block.
                WfpApi.AddRule(
                    rule.LocalAddressBytes,
                    rule.RemoteAddressBytes,
                    rule.LocalMaskBytes,
                    rule.RemoteMaskBytes,
                    (AddressFamily)rule.AddressFamily,
                    rule.Name,
                    rule.LocalEndpoint.GetMin(),
                    rule.LocalEndpoint.GetMax(),
                    rule.RemoteEndpoint.GetMin(),
                    rule.RemoteEndpoint.GetMax(),
                    rule.Action == NfRuleAction.Allow ? WfpRuleAction.Allow : WfpRuleAction.Block,
                    rule.Direction,
                    rule.LayerLevel,
                    rule.ToString(),
                    DorlaTorProcess.ProductName + " rule",
                    (ushort)rule.Protocol);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to push network filtering rules to WFP module");
            throw;
        }
        finally
        {
            WfpApi.EndRulesTransaction();
        }
    }

    /// <summary>
    /// Checks only against rules already stored; repeats within one incoming batch are removed by
    /// Distinct in ApplyRules. Each new rule is logged at Info.
    /// </summary>
    private static bool IsDuplicateRule(ILabeled rule)
    {
        if (RuleStore.ContainsRule(rule))
        {
            Logger.Trace($"Duplicate rule (skip): {rule}");
            return true;
        }

        Logger.Info($"New rule: {rule}");
        return false;
    }

    /// <summary>
    /// Diagnostic only. It compares every pair i&lt;j and logs each equal pair, so three equal
    /// rules give three lines (0/1, 0/2, 1/2). The cost grows quadratically with the list size.
    /// </summary>
    private static void LogDuplicateRules(IEnumerable<ILabeled> rules, string source = null)
    {
        if (rules == null)
        {
            return;
        }

        var ruleList = rules.ToList();
        for (int i = 0; i < ruleList.Count; i++)
        {
            for (int j = i + 1; j < ruleList.Count; j++)
            {
                if (ruleList[i].Equals(ruleList[j]))
                {
                    Logger.Info($"{source ?? "Netfilter:"}: duplicate rule at {i}/{j}. Rule: {ruleList[i]}");
                }
            }
        }
    }

    /// <summary>
    /// True when the store holds nothing but the default persistent rules
    /// </summary>
    internal static bool HasOnlyDefaultRules()
    {
        // Except uses set semantics with Equals, so the result is true for an empty store and also
        // for a store holding only copies of default rules.
        return !RuleStore.RulesArray().Except<ILabeled>(DefaultPersistentRules).Any();
    }

    /// <summary>
    /// Removes the given rules and then applies the new ones
    /// </summary>
    public static void ReplaceFilteringRules(List<ILabeled> rulesToRemove, List<ILabeled> rulesToAdd)
    {
        // Holding the lock across both steps means no other caller sees the state between removal
        // and insert. If removal leaves only defaults, filtering is switched off, and ApplyRules
        // switches it back on because the store is not empty.
        lock (LocalLock)
        {
            if (rulesToRemove.Count > 0)
            {
                RemoveRules(rulesToRemove);
            }

            ApplyRules(rulesToAdd, false);
        }
    }

    public static void RemoveRules(List<ILabeled> rules)
    {
        if (rules == null || rules.Count == 0)
        {
            return;
        }

        // List.Contains matches by Equals, so an equal rule instance removes the stored one.
        RemoveMatchingRules(rules.Contains);
    }

    public static void RemoveRulesByGroup(string rulesGroup)
    {
        if (rulesGroup == null)
        {
            return;
        }

        // Group names are compared case-insensitively.
        RemoveMatchingRules(rule => string.Equals(rule.GetGroupName(), rulesGroup, StringComparison.OrdinalIgnoreCase));
    }

    public static void RemoveRulesByGroups(params string[] rulesGroups)
    {
        if (rulesGroups == null || rulesGroups.Length == 0)
        {
            return;
        }

        RemoveMatchingRules(rule => rulesGroups.Contains(rule.GetGroupName(), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Removes matching rules while keeping the default persistent rules in place
    /// </summary>
    private static void RemoveMatchingRules(Predicate<ILabeled> matchRule)
    {
        lock (LocalLock)
        {
            // Nothing removable, since default rules are exempt, so the WFP rewrite is skipped.
            if (HasOnlyDefaultRules())
            {
                return;
            }

            // The default check runs first, so a default rule is kept even when matchRule accepts
            // it.
            int removed = RuleStore.RemoveRules(rule =>
                !DefaultPersistentRules.Contains<ILabeled>(rule) && matchRule(rule));
            Logger.Trace("Removed {0} netfilter rules. Remaining rules: {1}, groups: {2}",
                removed,
                RuleStore.RuleCount,
                string.Join(", ", RuleStore.RulesArray().Select(r => r.GetGroupName()).Distinct()));
            LogCurrentRules();
            // WFP is rewritten even when nothing was removed. An exception here reaches the caller
            // after the store has already changed, which RemoveFilterRulesGroupKeepingBlock relies
            // on.
            WriteCurrentRulesToWfpModule();
            // Once only defaults remain, WFP is switched off.
            if (_netfilteringEnabled && HasOnlyDefaultRules())
            {
                DeactivateNetfiltering();
            }
        }
    }

    public static void ResetRuleStore()
    {
        lock (LocalLock)
        {
            // Unlike RemoveMatchingRules, this also drops the default persistent rules and does
            // not rewrite WFP; it only disables it.
            RuleStore.Clear();
            LogCurrentRules();
            if (_netfilteringEnabled)
            {
                DeactivateNetfiltering();
            }
        }
    }

    /// <summary>
    /// Adds new rules to the rule store and pushes them to the WFP module
    /// </summary>
    public static void ApplyRules(IEnumerable<ILabeled> rules, bool prepend = false)
    {
        lock (LocalLock)
        {
            IEnumerable<ILabeled> newRules = null;
            try
            {
                // ToArray runs the filter once, so each rule is checked and logged a single time;
                // Distinct then removes repeats within the batch.
                newRules = rules.Where(rule => !IsDuplicateRule(rule)).Distinct().ToArray();
                RuleStore.InsertRules(newRules, prepend);
                LogDuplicateRules(RuleStore.RulesArray(), "_filteringRules");
            }
            catch (Exception e)
            {
                // After a failure newRules may still be null, which skips the WFP rewrite below;
                // activation still happens if the store already holds rules.
                Logger.Error(e, "Unexpected exception while applying netfilter rules");
            }

            LogCurrentRules();
            // When the first rules reach an inactive store, ActivateNetfiltering writes the full
            // store itself, so the method returns here.
            if (!_netfilteringEnabled && RuleStore.RuleCount > 0)
            {
                ActivateNetfiltering();
                return;
            }

            // Already active: WFP is rewritten only when something new was inserted.
            if (_netfilteringEnabled && newRules != null && newRules.Count() > 0)
            {
                WriteCurrentRulesToWfpModule();
            }
        }
    }

    /// <summary>
    /// No rules and no non-default block rules gives NoBlockingRulesArePresent, and no rules while
    /// such blocks exist gives GeneralError. Rules that overlap no block rule also give
    /// NoBlockingRulesArePresent. Otherwise the rules are prepended and checked for residence; the
    /// first missing one triggers a rollback of ruleGroup, giving GeneralError, or
    /// RuleRollbackFailed if the group still has rules.
    /// </summary>
    internal static ApplyResult ApplyAllowRules(IEnumerable<ILabeled> rules, string ruleGroup)
    {
        lock (LocalLock)
        {
            ILabeled[] newRules = rules?.ToArray() ?? Array.Empty<ILabeled>();

            if (newRules.Length == 0)
            {
                if (!AtLeastOneBlockingRulePresent())
                {
                    return ApplyResult.NoBlockingRulesArePresent;
                }

                Logger.Warn("Netfilter: traffic is being blocked but no allow rule was supplied for " + ruleGroup);
                return ApplyResult.GeneralError;
            }

            if (!TryToPermitRules(newRules))
            {
                return ApplyResult.NoBlockingRulesArePresent;
            }

            // Prepending places the allows ahead of the block rules in the store and in the WFP
            // write.
            ApplyRules(newRules, true);
            var appliedRules = RuleStore.RulesArray();

            foreach (var requestedRule in newRules)
            {
                // Contains uses Equals, so a requested rule that was already stored counts as
                // resident.
                if (!appliedRules.Contains(requestedRule))
                {
                    // stored rules don't contain this one - meaning allow didn't succeed
                    Logger.Error($"Netfilter: allow rule is not resident after apply. Rule: {requestedRule}");
                    if (!RemoveFilterRulesGroupKeepingBlock(ruleGroup))
                    {
                        Logger.Error($"Netfilter: {ruleGroup} could not be rolled back after a partial apply; it may still be enforced by the WFP module");
                        return ApplyResult.RuleRollbackFailed;
                    }
                    return ApplyResult.GeneralError;
                }
            }

            return ApplyResult.Success;
        }
    }

    internal static bool RollbackRulesGroup(string rulesGroup)
    {
        lock (LocalLock)
        {
            return RemoveFilterRulesGroupKeepingBlock(rulesGroup);
        }
    }

    internal static bool GroupHasRules(string rulesGroup)
    {
        lock (LocalLock)
        {
            return AnyRuleInGroup(rulesGroup);
        }
    }

    internal static bool ConflictsWithBlockRules(IEnumerable<ILabeled> rules)
    {
        lock (LocalLock)
        {
            // True when any supplied FilterRule overlaps a stored non-default block rule, false
            // when there are no such block rules.
            ILabeled[] newRules = rules?.ToArray() ?? Array.Empty<ILabeled>();
            return TryToPermitRules(newRules);
        }
    }

    /// <summary>
    /// Removes any filtering rules with matching rules group while maintaining
    /// the default persistent rules in place.
    /// </summary>
    private static bool RemoveFilterRulesGroupKeepingBlock(string rulesGroup)
    {
        try
        {
            // RemoveRulesByGroup lets WFP write failures from RemoveMatchingRules propagate. Any
            // exception means WFP was not updated, even though the store may already have changed.
            RemoveRulesByGroup(rulesGroup);
        }
        catch (Exception e)
        {
            Logger.Error(e, $"Netfilter: removing {rulesGroup} did not reach the WFP module; treating the group as still enforced");
            return false;
        }

        // Success means no rule of the group is left. Rules equal to defaults are never removed on
        // this path, so a group that includes one reports false.
        return !AnyRuleInGroup(rulesGroup);
    }

    private static bool AnyRuleInGroup(string rulesGroup)
    {
        return RuleStore.RulesArray().Any(rule =>
            string.Equals(rule.GetGroupName(), rulesGroup, StringComparison.OrdinalIgnoreCase));
    }

    private static bool AtLeastOneBlockingRulePresent()
    {
        return EnumerateBlockingRulesExceptDefaultOnes().Any();
    }

    private static IEnumerable<FilterRule> EnumerateBlockingRulesExceptDefaultOnes()
    {
        // Only FilterRule entries with the Block action count as blockers, and defaults are
        // excluded by Equals.
        return RuleStore.RulesArray().OfType<FilterRule>()
            .Where(r => r.Action == NfRuleAction.Block && !DefaultPersistentRules.Contains(r));
    }

    private static bool TryToPermitRules(ILabeled[] newRules)
    {
        // Materialized once, so the nested Any below does not re-read the store for each allow
        // rule.
        var currentBlockRules = EnumerateBlockingRulesExceptDefaultOnes().ToArray();
        if (currentBlockRules.Length == 0)
        {
            return false;
        }

        // Entries that are not FilterRule are ignored, and one overlapping pair is enough.
        return newRules.OfType<FilterRule>().Any(allow =>
             currentBlockRules.Any(block =>
             RulesLayerMatch(block, allow)));
    }

    /// <summary>
    /// Loose overlap test: protocol, address family, local mask and remote port must all be
    /// compatible, with unspecified values treated as wildcards, and remote addresses are not
    /// compared. Example: a block with unspecified protocol and a remote endpoint that reports
    /// IsAny, tested against a UDP allow to port 53, passes the protocol check, passes the family
    /// check when either side is unspecified, and returns true at the port step.
    /// </summary>
    private static bool RulesLayerMatch(FilterRule block, FilterRule allow)
    {
        // If the objects don't have protocol defined, allow anything.
        // For example - a port based block rule (block any protocol to port 0) should also
        // include the DNS port.
        if (block.Protocol != NfProtocol.Unspecified &&
            allow.Protocol != NfProtocol.Unspecified &&
            block.Protocol != allow.Protocol)
        {
            return false;
        }

        // So does the address family
        var allowAddressFamily = GetEffectiveAddressFamily(allow);
        if (block.AddressFamily != NfAddressFamily.Unspecified &&
            allowAddressFamily != NfAddressFamily.Unspecified &&
            block.AddressFamily != allowAddressFamily)
        {
            return false;
        }

        // Empty address means all addresses
        if (block.RemoteMaskBytes == null &&
            block.Subnets == null &&
            block.LocalMaskBytes != null &&
            allow.LocalMaskBytes != null &&
            !block.LocalMaskBytes.SequenceEqual(allow.LocalMaskBytes))
        {
            // Reached only when the block has neither a remote mask nor subnets and both local
            // masks are set but differ; if the block has a remote mask or subnets, local masks are
            // not compared.
            return false;
        }

        // Also allow empty ports (All ports, that is)
        return
            block.RemoteEndpoint.IsAny() || allow.RemoteEndpoint.IsAny() ||
            block.RemoteEndpoint.Contains(allow.RemoteEndpoint.ToSinglePort());
    }

    /// <summary>
    /// Falls back to the local mask length: 4 bytes means IPv4, 16 means IPv6, and any other length
    /// or no mask stays unspecified.
    /// </summary>
    private static NfAddressFamily GetEffectiveAddressFamily(FilterRule rule)
    {
        if (rule.AddressFamily != NfAddressFamily.Unspecified)
        {
            return rule.AddressFamily;
        }

        return rule.LocalMaskBytes?.Length switch
        {
            4 => NfAddressFamily.InterNetwork,
            16 => NfAddressFamily.InterNetworkV6,
            _ => NfAddressFamily.Unspecified,
        };
    }

    #region Network Interface Management

    /// <summary>
    /// Returns the VPN network interface.
    /// </summary>
    public static NetworkInterface GetVpnNetworkInterface()
    {
        lock (LocalLock)
            return _vpnNetworkInterface;
    }

    public static void SetVpnNetworkInterface(NetworkInterface value)
    {
        lock (LocalLock)
            _vpnNetworkInterface = value;
    }

    #endregion

    #region Filtering Rules Management

    /// <summary>
    /// Returns whether QUIC flag is set or not
    /// </summary>
    public static bool GetQuicEnabled()
    {
        lock (LocalLock)
            return (_currentRulesFlags & NetfilterRulesFlags.QUIC) != 0;
    }

    /// <summary>
    /// Sets whether QUIC flag is set or not
    /// </summary>
    public static void SetQuicEnabled(bool value)
    {
        lock (LocalLock)
        {
            // Only a real change calls SetRulesFlags. Calling this method directly changes the bit
            // without touching _quicRefCount.
            var currentValue = (_currentRulesFlags & NetfilterRulesFlags.QUIC) != 0;
            if (currentValue != value)
            {
                if (value)
                {
                    Logger.Info("Enabling QUIC nfapi rules");
                    SetRulesFlags(_currentRulesFlags | NetfilterRulesFlags.QUIC);
                }
                else
                {
                    Logger.Info("Disabling QUIC nfapi rules");
                    SetRulesFlags(_currentRulesFlags & ~NetfilterRulesFlags.QUIC);
                }
            }
        }
    }

    /// <summary>
    /// Redirects DNS traffic to the given endpoint.
    /// </summary>
    public static void EnableDnsRedirection(IPEndPoint endpoint)
    {
        // Delegates to the redirector taken from the event handler, outside LocalLock; a false
        // result becomes an InvalidOperationException.
        if (_dnsRedirector.Enable(endpoint) == false)
            throw new InvalidOperationException($"Failed to enable DNS redirection to {endpoint}");
    }

    public static void DisableDnsRedirection()
    {
        if (_dnsRedirector.Disable() == false)
            throw new InvalidOperationException("Failed to disable DNS redirection");
    }

    /// <summary>
    /// Increments the SWG reference counter thread safely.
    /// </summary>
    /// <remarks>
    /// If this is the FIRST SWG reference, the SWG rules are added to the netfilter rules.
    /// If this is NOT the first SWG reference, rules are unchanged and reference count is incremented.
    /// </remarks>
    public static void AcquireSwgHttpRules()
    {
        lock (LocalLock)
        {
            // The counter and the state change share one lock, so two concurrent first acquires
            // cannot both enable the rules.
            _swgRefCount++;
            if (_swgRefCount == 1)
            {
                SwgCustomRulesState = true;
            }
        }
    }

    /// <summary>
    /// Deactivates the SWG custom rules.
    /// </summary>
    public static void ReleaseSwgHttpRules()
    {
        lock (LocalLock)
        {
            // An unbalanced release is logged and ignored, so the counter never goes below zero.
            if (_swgRefCount == 0)
            {
                Logger.Warn("Cannot disable SWG rules, since the reference count is zero");
                return;
            }
            _swgRefCount--;
            if (_swgRefCount == 0)
            {
                // Forget the learned custom ports
                _swgCustomPorts = new List<short>();
                // Ports are cleared before the flag, so the next first acquire filters only 80 and
                // 443 until SetSwgCustomHttpPorts is called again.
                SwgCustomRulesState = false;
            }
        }
    }

    /// <summary>
    /// Update the HTTP ports that were learned from SWG PAC.
    /// </summary>
    public static void SetSwgCustomHttpPorts(IEnumerable<short> ports)
    {
        lock (LocalLock)
        {
            // Copies the sequence, so later changes by the caller don't alter the stored list;
            // null becomes an empty list.
            List<short> normalizedPorts = ports == null ? new List<short>() : new List<short>(ports);
            _swgCustomPorts = normalizedPorts;
            Logger.Info($"SWG custom HTTP ports updated, count={_swgCustomPorts.Count}, " +
                        $"ports=[{string.Join(",",_swgCustomPorts)}]");

            // While SWGHttp is off the ports are only stored, and they take effect when the bit is
            // next set.
            if ((_currentRulesFlags & NetfilterRulesFlags.SWGHttp) != 0)
            {
                // re-run the current rule set processing to keep nfapi filters in sync.
                SetRulesFlags(_currentRulesFlags);
            }
        }
    }

    /// <summary>
    /// Increments the SWG DNS reference counter thread safely.
    /// </summary>
    /// <remarks>
    /// If this is NOT the first reference, rules are unchanged and reference count is incremented.
    /// </remarks>
    public static void AcquireSwgDnsRules()
    {
        lock (LocalLock)
        {
            // Same counting as AcquireSwgHttpRules, driving the SWGDns bit through SwgDnsState.
            _swgDnsRefCount++;
            if (_swgDnsRefCount == 1)
            {
                SwgDnsState = true;
            }
        }
    }

    /// <summary>
    /// Deactivates the SWG DNS.
    /// </summary>
    public static void ReleaseSwgDnsRules()
    {
        lock (LocalLock)
        {
            if (_swgDnsRefCount == 0)
            {
                Logger.Warn("Cannot disable SWG rules, since the reference count is zero");
                return;
            }
            // Reaching zero clears the SWGDns bit and the UDP proxy switch through the SwgDnsState
            // setter.
            _swgDnsRefCount--;
            if (_swgDnsRefCount == 0)
            {
                SwgDnsState = false;
            }
        }
    }

    /// <summary>
    /// Maintains a reference counter for the QUIC blocking rules.
    /// </summary>
    public static void AcquireQuicRules()
    {
        lock (LocalLock)
        {
            // The counter sits in front of SetQuicEnabled, which itself skips changes that would
            // not alter the bit.
            _quicRefCount++;
            if (_quicRefCount == 1)
            {
                // If this is the first reference, enable the QUIC block rule
                SetQuicEnabled(true);
            }
        }
    }

    /// <summary>
    /// Deactivates the QUIC rule.
    /// </summary>
    public static void ReleaseQuicRules()
    {
        lock (LocalLock)
        {
            if (_quicRefCount == 0)
            {
                Logger.Warn("Cannot disable QUIC rules, since the reference count is zero");
                return;
            }
            _quicRefCount--;
            if (_quicRefCount == 0)
            {
                // If this is the last reference, disable the QUIC block rule
                SetQuicEnabled(false);
            }
        }
    }

    /// <summary>
    /// Clears the current protocol detection hashes
    /// </summary>
    public static void ClearUdpHashes()
    {
        // Passed straight to the SDK, outside LocalLock.
        nfapinet.NFAPI.nfsdk_clearUdpHashes();
    }

    /// <summary>
    /// Increments the OpenVPN reference counter thread safely.
    /// </summary>
    /// <remarks>
    /// If this is the FIRST OpenVPN reference, a rule that lets the VPN server
    /// traffic through is added to the netfilter rules.
    /// If this is NOT the first OpenVPN reference, rules are unchanged and reference count is incremented.
    /// </remarks>
    public static bool EnableOpenVpnBypass(IPEndPoint openvpnServerAddress)
    {
        lock (LocalLock)
        {
            // Counted: only the first enable builds rules for its endpoint. Later calls, even with
            // another endpoint, return true and keep the first endpoint's rules.
            _ovpnRefCount++;
            if (_ovpnRefCount == 1)
            {
                Logger.Info("Enabling OpenVPN nfapi rules");
                // The port is cast to short here, and NetByteOrder keeps the full port range, as
                // its example shows.
                var rules = OvpnBypassNfRules(
                    openvpnServerAddress.Address,
                    (short)openvpnServerAddress.Port);
                // Stored so that later SetRulesFlags calls made for other features keep the
                // bypass, and also passed explicitly for this call.
                _ovpnRules = rules;

                return SetRulesFlags(
                    _currentRulesFlags | NetfilterRulesFlags.OpenVPNBypass,
                    providedOvpnRules: rules);
            }

            return true;
        }
    }

    /// <summary>
    /// Deactivates the OpenVPN rules.
    /// </summary>
    public static bool DisableOpenVpnBypass()
    {
        lock (LocalLock)
        {
            // An unbalanced call returns true, so callers see no failure.
            if (_ovpnRefCount == 0)
            {
                Logger.Warn("Cannot disable OpenVPN rules, since the reference count is zero");
                return true;
            }

            _ovpnRefCount--;
            if (_ovpnRefCount == 0)
            {
                Logger.Info("Disabling OpenVPN nfapi rules");
                // Cleared before SetRulesFlags, so the bypass cannot come back through the stored
                // sequence.
                _ovpnRules = null;

                return SetRulesFlags(
                    _currentRulesFlags & ~NetfilterRulesFlags.OpenVPNBypass);
            }

            return true;
        }
    }

    /// <summary>
    /// Manages WireGuard filtering rule
    /// </summary>
    public static bool EnableWireguardBypass(IPEndPoint bestEndPoint, IPAddress
        localWireGuardIpV4Address,
        IPAddress remoteWireGuardIpV4Address)
    {
        lock (LocalLock)
        {
            // Not counted: the check is keyed on the flag bit, which SetRulesFlags sets only after
            // the SDK accepts the list. A failed enable is therefore retried in full by the next
            // call, while after a successful one new endpoints are ignored until the bypass is
            // disabled.
            if (!_currentRulesFlags.HasFlag(NetfilterRulesFlags.WireguardBypass))
            {
                Logger.Info("Enabling WireguardBypass nfapi rules");

                var rules = WireGuardBypassNfRules(
                    bestEndPoint.Address,
                    (short)bestEndPoint.Port,
                    localWireGuardIpV4Address,
                    remoteWireGuardIpV4Address);
                // Stored so later SetRulesFlags calls keep re-emitting both allow rules while the
                // bit is set.
                _wgRules = rules;

                return SetRulesFlags(
                    _currentRulesFlags | NetfilterRulesFlags.WireguardBypass,
                    providedWgRules: rules);
            }

            return true;
        }
    }

    /// <summary>
    /// Removes a filtering rule for WireGuard communication
    /// </summary>
    public static bool DisableWireguardBypass()
    {
        lock (LocalLock)
        {
            if (_currentRulesFlags.HasFlag(NetfilterRulesFlags.WireguardBypass))
            {
                Logger.Info("Disabling WireguardBypass nfapi rules");
                // Cleared before SetRulesFlags, so the stored sequence cannot bring the bypass
                // back.
                _wgRules = null;

                return SetRulesFlags(
                    _currentRulesFlags & ~NetfilterRulesFlags.WireguardBypass);
            }

            return true;
        }
    }

    /// <summary>
    /// Builds a rule that blocks an address family, optionally limited to a protocol and remote port
    /// </summary>
    public static FilterRule CreateBlockPortRule(
        NfAddressFamily addressFamily,
        NfProtocol protocol = NfProtocol.Unspecified,
        short port = 0,
        string ruleGroup = null)
    {
        // Port 0 and an unspecified protocol or family are passed through unchanged, and ruleGroup
        // becomes the Description.
        return new FilterRule
        {
            Description = ruleGroup,
            Action = NfRuleAction.Block,
            Protocol = protocol,
            RemotePort = (ushort)port,
            AddressFamily = addressFamily,
        };
    }

    /// <summary>
    /// Builds a rule that blocks network communication of an address family,
    /// optionally limited to a remote port range
    /// </summary>
    public static FilterRule CreateBlockAddressRule(
        NfAddressFamily addressFamily,
        NfProtocol protocol = NfProtocol.Unspecified,
        PortRange portRange = null,
        string ruleGroup = null)
    {
        var newRule = new FilterRule
        {
            Description = ruleGroup,
            Action = NfRuleAction.Block,
            Protocol = protocol,
            AddressFamily = addressFamily
        };

        // Without a range the rule keeps FilterRule's default remote endpoint.
        if (portRange != null)
        {
            newRule.RemoteEndpoint = portRange;
        }

        return newRule;
    }

    /// <summary>
    /// Builds a rule that blocks communication to a remote IP address
    /// </summary>
    public static FilterRule CreateBlockIpRule(IPAddress remoteAddress,
        short port = 0,
        string ruleGroup = null)
    {
        var newRule = new FilterRule
        {
            Description = ruleGroup,
            Action = NfRuleAction.Block,
            RemotePort = (ushort)port,
        };

        // A null address gives a rule matched by port only, with no family set.
        if (remoteAddress == null)
        {
            return newRule;
        }

        // Only IPv4 and IPv6 are accepted; any other family throws InvalidEnumArgumentException.
        if (remoteAddress.AddressFamily != AddressFamily.InterNetwork &&
            remoteAddress.AddressFamily != AddressFamily.InterNetworkV6)
        {
            throw new InvalidEnumArgumentException($"Unsupported AddressFamily: " +
                                                   $"{remoteAddress.AddressFamily}");
        }

        newRule.AddressFamily = (NfAddressFamily)remoteAddress.AddressFamily;
        newRule.RemoteAddressBytes = remoteAddress.GetAddressBytes();

        return newRule;
    }

    public static FilterRule CreateBlockPeerRule(
        IPAddress subnetAddress,
        IPAddress mask,
        NfProtocol protocol = NfProtocol.Unspecified,
        string ruleGroup = null)
    {
        // Blocks the subnet given by the address and mask, in both directions at IP level, with
        // the family taken from the subnet address.
        byte[] remoteIpAddress = subnetAddress.GetAddressBytes();
        byte[] remoteIpAddressMask = mask.GetAddressBytes();

        return new FilterRule
        {
            Description = ruleGroup,
            Action = NfRuleAction.Block,
            Protocol = protocol,
            AddressFamily = (NfAddressFamily)subnetAddress.AddressFamily,
            RemoteAddressBytes = remoteIpAddress,
            RemoteMaskBytes = remoteIpAddressMask,
            Direction = NfRuleDirection.Both,
            LayerLevel = NfRuleLayerLevel.Ip,
        };
    }

    /// <summary>
    /// Builds a rule that allows communication on a local IP address and port
    /// </summary>
    public static FilterRule CreateAllowIpRule(IPAddress localAddress,
        short port = 0,
        string ruleGroup = null)
    {
        var newRule = new FilterRule
        {
            Description = ruleGroup,
            Action = NfRuleAction.Allow,
            LocalPort = (ushort)port,
        };

        // A null address gives an allow matched only by local port, with no family set.
        if (localAddress == null)
        {
            return newRule;
        }

        if (localAddress.AddressFamily != AddressFamily.InterNetwork &&
            localAddress.AddressFamily != AddressFamily.InterNetworkV6)
        {
            throw new InvalidEnumArgumentException($"Unsupported AddressFamily: " +
                                                   $"{localAddress.AddressFamily}");
        }

        newRule.AddressFamily = (NfAddressFamily)localAddress.AddressFamily;
        newRule.LocalAddressBytes = localAddress.GetAddressBytes();

        return newRule;
    }

    /// <summary>
    /// Builds a rule that allows communication to a remote IP, optionally limited to a process
    /// </summary>
    public static FilterRule CreateAllowRule(IPAddress remoteAddress,
        short port = 0,
        string ruleGroup = null,
        string exePath = null,
        NfRuleLayerLevel layer = NfRuleLayerLevel.Application,
        NfRuleDirection direction = NfRuleDirection.Outbound)
    {
        var newRule = new FilterRule
        {
            Description = ruleGroup,
            Action = NfRuleAction.Allow,
            LayerLevel = layer,
            Direction = direction,
            RemotePort = (ushort)port,
            Name = exePath,
        };

        if (remoteAddress == null)
        {
            return newRule;
        }

        if (remoteAddress.AddressFamily != AddressFamily.InterNetwork &&
            remoteAddress.AddressFamily != AddressFamily.InterNetworkV6)
        {
            throw new InvalidEnumArgumentException($"Unsupported AddressFamily: " +
                                                   $"{remoteAddress.AddressFamily}");
        }

        newRule.AddressFamily = (NfAddressFamily)remoteAddress.AddressFamily;
        newRule.RemoteAddressBytes = remoteAddress.GetAddressBytes();

        return newRule;
    }

    /// <summary>
    /// Builds a DNS replace rule for the given domain
    /// </summary>
    public static DnsReplaceRule CreateDnsRuleInfo(string domainName, IPAddress address, string groupName)
    {
        // Sets the address, the parsed domain name and the group in turn on a new DnsReplaceRule.
        var rule = new DnsReplaceRule();
        rule.SetIpAddress(address);
        rule.SetDomainName(DnsName.Parse(domainName));
        rule.SetGroupName(groupName);
        return rule;
    }
    #endregion

    /// <summary>
    /// Attempt to resolve dns request by looking it up in the local rule store.
    /// </summary>
    /// <param name="domainName">Domain to resolve</param>
    /// <param name="addr">Reference to a variable that will store the IP address</param>
    /// <returns>True if resolution was successful, False otherwise.</returns>
    public static bool TryResolveDns(DnsName domainName, out IPAddress addr)
    {
        // addr receives whatever the store returned, on a miss as well. A hit that carries no
        // address is logged as IPAddress.Any, and a miss is logged as going to the VPN DNS
        // resolver.
        addr = null;
        lock (LocalLock)
        {
            bool result = RuleStore.TryResolveDomain(domainName, out var ip);
            addr = ip;
            if (result)
            {
                NetfilterLogger.Info($"{domainName} --> {ip ?? IPAddress.Any}");
            }
            else
            {
                NetfilterLogger.Info($"{domainName} --> vpn dns resolver");
            }

            return result;
        }
    }
}
