/*
 * Keeps DNS traffic from bypassing a VPN connection by installing netfilter block rules and, when
 * the gateway reports an IPv4 DNS server, redirecting outgoing port-53 traffic to it. Connection
 * state events drive the work: ReportEvent subscribes the handlers, OnConnectionStateChanged
 * applies rules on Connected and clears them on disconnect, error or a change of network, and
 * Unbind clears them on demand. The installed rule list and the redirection are shared state, and
 * both the apply and the clear path change them under one lock so the two never interleave.
 * BuildDnsRules is static and chooses block rules from the split tunneling flag, the custom DNS
 * flag and the gateway DNS string alone.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using MetadataLabels;
using Netfilter.Firewall;
using NLog;
using PortRanges;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.NetworkFiltering;
using SmartNameResolutionPolicy;
using Telemetry.Reporting;
using VpnControl;
using VpnEvents;
using NfAddressFamily = DorlaTor.Service.NetworkFiltering.NfAddressFamily;
using PortRange = PortRanges.PortRange;

namespace DnsLeakFix;

public class DnsLeakFixer : ITelemetryReporter
{
    #region Static Fields and Constants

    private static readonly Logger Log;

    private const short DnsPort = 53;
    private const string LogPrefix = "DnsLeakFix";

    #endregion

    #region Private Fields

    /// <summary>
    /// Rules this instance treats as installed; the apply path swaps in the new list and hands the
    /// old one to ReplaceFilteringRules, and the clear path empties it only when removal succeeds.
    /// </summary>
    private List<ILabeled> _dnsLeakFixCurrentRules;

    /// <summary>
    /// Serializes apply and clear so one path's rule swap and redirection change cannot interleave
    /// with the other's.
    /// </summary>
    private readonly object _leakFixLock;
    private IPAddress _resolver;

    private bool _isEnabled;
    /// <summary>
    /// Starts null, so the first state event whose config has a non-null NetworkId counts as a
    /// network change and clears any leftover rules.
    /// </summary>
    private string _currentNetworkId;

    public bool IsEnabled()
    {
        return _isEnabled;
    }

    /// <summary>
    /// Switches the name resolution policy through DnsPolicyManager before storing the flag; the
    /// returned tasks are not awaited, and no rules are applied or cleared here, so that waits for
    /// the next state event.
    /// </summary>
    public void SetEnabled(bool value)
    {
        if (value)
        {
            DnsPolicyManager.EnableSmartNameResolutionAsync();
        }
        else
        {
            DnsPolicyManager.RestorePolicyAsync();
        }
        _isEnabled = value;
    } 
    #endregion

    #region Static Constructor

    static DnsLeakFixer()
    {
        Log = LogManager.GetCurrentClassLogger();
    } 
    #endregion

    #region Constructors

    public DnsLeakFixer()
    {
        _dnsLeakFixCurrentRules = new List<ILabeled>();
        _leakFixLock = new object();
    } 
    #endregion

    #region Public Methods

    /// <summary>
    /// Only subscribes: it adds a gateway handler by reading the delegate, combining it and writing
    /// it back, and routes every state change to OnConnectionStateChanged.
    /// </summary>
    public void ReportEvent(IVpnConnection service)
    {
        service.SetGatewayChanged(service.GetGatewayChanged() + ((args) =>
        {
            // The resolver is recorded before setup, but rule building reads service.GetGatewayDns(),
            // not this field.
            _resolver = args.GetAddress();
        }));
        service.AddStateChanged((sender, args) => OnConnectionStateChanged(service, args));
    }

    /// <summary>
    /// Removes recorded block rules and disables DNS redirection; the event subscriptions made in
    /// ReportEvent stay in place.
    /// </summary>
    public void Unbind()
    {
        ClearDnsLeakFixRules();
    }

    private void OnConnectionStateChanged(IVpnConnection service, VpnStateChangedEventArgs args)
    {
        // Auto-connect follows the leak-fix flag on every state event, including when the feature
        // is off and the method returns just below.
        service.SetAutoConnectEnabled(IsEnabled());

        if (!IsEnabled())
        {
            Log.Info("Skipped binding DnsLeakFix callbacks since the DnsLeakFix is disabled");
            return;
        }

        // A different NetworkId drops the previous network's rules before the state is handled, so
        // a Connected event on the new network starts from an empty list.
        if (_currentNetworkId != service.GetVpnConfig().NetworkId)
        {
            _currentNetworkId = service.GetVpnConfig().NetworkId;
            ClearDnsLeakFixRules();
        }

        // Teardown and error states remove rules and redirection so DNS is no longer pointed at
        // the previous gateway.
        if (args.GetState().IsAnyOf(VPNConnectionState.Disconnected, VPNConnectionState.Disconnecting, VPNConnectionState.Error))
        {
            ClearDnsLeakFixRules();
        }

        if (args.GetState() == VPNConnectionState.Connected && IsEnabled())
        {
            ApplyDnsLeakFixRules(service);
        }

        if (args.GetState() == VPNConnectionState.Connected && !IsEnabled())
        {
            Log.Info("Skipping DNS leak fix rules - since DNS leak fix is disabled.");
        }
    }

    /// <summary>
    /// Builds the new rule set outside the lock, then under it sets up redirection and swaps the
    /// rule list. If redirection throws, an IPv4 port-53 block rule is appended to the new set, so
    /// IPv4 DNS is blocked instead of left unredirected.
    /// </summary>
    private void ApplyDnsLeakFixRules(IVpnConnection service)
    {
        var gatewayConfig = service.GetVpnConfig();

        var isSplitTunnelingEnabled = gatewayConfig.SplitTunnelingEnabled;

        if (!isSplitTunnelingEnabled)
        {
            Log.Info($"Connection.SplitTunnelingEnabled: {isSplitTunnelingEnabled}");
        }

        var gatewayDns = service.GetGatewayDns();

        var newDnsLeakFixRules = BuildDnsRules(isSplitTunnelingEnabled, gatewayDns, gatewayConfig.CustomDnsEnabled);

        lock (_leakFixLock)
        {
            if (TryParseGatewayIpV4(gatewayDns, out var resolver))
            {
                // IPv4 gateway DNS
                // Intercept all outgoing UDP traffic on port 53 and redirect it to the gateway DNS
                try
                {
                    NetfilterRuleManager.EnableDnsRedirection(new IPEndPoint(resolver, DnsPort));

                    Log.Info($"Enabled DNS redirection to {resolver}:{DnsPort}");

                    NetfilterRuleManager.ClearUdpHashes();

                    Log.Info("Udp hashes list cleared");
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Failed to enable DNS redirection on {resolver}");
                    newDnsLeakFixRules.Add(
                        NetfilterRuleManager.CreateBlockPortRule(NfAddressFamily.InterNetwork, NfProtocol.Unspecified, DnsPort, LogPrefix));
                }
            }
            else
            {
                Log.Error($"No valid IPv4 DNS resolver for the current connection (GatewayDns: '{gatewayDns}')");
            }

            Log.Info("Applying DNS leak fix rules");

            // The field already points at the new list before ReplaceFilteringRules runs, so a
            // later clear targets the new rules even if this replace throws.
            var rulesToRemove = _dnsLeakFixCurrentRules;

            _dnsLeakFixCurrentRules = newDnsLeakFixRules;

            NetfilterRuleManager.ReplaceFilteringRules(rulesToRemove, newDnsLeakFixRules);
        }
    }

    /// <summary>
    /// Example with a valid IPv4 gateway DNS string: split tunneling off gives the three IPv6 rules
    /// below whatever customDnsEnabled is, split on with custom DNS gives one IPv6 port-53 block,
    /// and split on without custom DNS gives an empty list. A blank or non-IPv4 string adds IPv4
    /// and IPv6 port-53 blocks, so with split off the list holds five rules.
    /// </summary>
    internal static List<ILabeled> BuildDnsRules(bool isSplitTunnelingEnabled, string gatewayDns,
        bool customDnsEnabled)
    {
        var ruleList = new List<ILabeled>();
        if (!isSplitTunnelingEnabled)
        {
            ruleList.Add(NetfilterRuleManager.CreateBlockPortRule(
                NfAddressFamily.InterNetworkV6, NfProtocol.Unspecified, DnsPort, LogPrefix));
            // With split tunneling off, IPv6 TCP is blocked on two ranges split around port 445,
            // in addition to the IPv6 port-53 block above.
            ruleList.Add(NetfilterRuleManager.CreateBlockAddressRule(
                NfAddressFamily.InterNetworkV6,
                NfProtocol.Tcp, new PortRange(0, 444), LogPrefix));
            ruleList.Add(NetfilterRuleManager.CreateBlockAddressRule(
                NfAddressFamily.InterNetworkV6,
                NfProtocol.Tcp, new PortRange(446, 65535), LogPrefix));
        }

        // Only the parse result matters here; ApplyDnsLeakFixRules parses the same string again to
        // get the address for redirection.
        if (TryParseGatewayIpV4(gatewayDns, out _))
        {
            // IPv4 gateway DNS
            if (isSplitTunnelingEnabled && customDnsEnabled)
            {
                ruleList.Add(
                    NetfilterRuleManager.CreateBlockPortRule(NfAddressFamily.InterNetworkV6, NfProtocol.Unspecified, DnsPort, LogPrefix));
            }
        }
        else
        {
            // No IPv4 gateway DNS
            ruleList.Add(
                NetfilterRuleManager.CreateBlockPortRule(NfAddressFamily.InterNetwork, NfProtocol.Unspecified, DnsPort, LogPrefix));
            ruleList.Add(
                NetfilterRuleManager.CreateBlockPortRule(NfAddressFamily.InterNetworkV6, NfProtocol.Unspecified, DnsPort, LogPrefix));
        }

        return ruleList;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// True only for a non-blank string that parses as an IPv4 address; null, blank, unparsable or
    /// IPv6 input such as "::1" returns false with ip set to null.
    /// </summary>
    private static bool TryParseGatewayIpV4(string ipAddress, out IPAddress ip)
    {
        // Validate IPv4 gateway - do not allow use of IPv6 dns in redirection for now
        if (!string.IsNullOrWhiteSpace(ipAddress) && IPAddress.TryParse(ipAddress, out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
        {
            return true;
        }

        ip = null;
        return false;
    }

    /// <summary>
    /// Redirection is disabled even when no rules are recorded, and a failed removal keeps the old
    /// list so the next clear or replace tries those rules again.
    /// </summary>
    private void ClearDnsLeakFixRules()
    {
        lock (_leakFixLock)
        {
            var oldRules = _dnsLeakFixCurrentRules;
            if (oldRules.Count > 0)
            {
                Log.Info("Removing DNS leak fix rules");
                _dnsLeakFixCurrentRules = RunRuleRemoval(oldRules, rules => NetfilterRuleManager.RemoveRules(rules));
            }

            Log.Info("Disabling DNS redirection");

            try
            {
                NetfilterRuleManager.DisableDnsRedirection();
                Log.Info("Disabled DNS redirection");
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to disable DNS redirection");
            }
        }
    }

    /// <summary>
    /// Returns a new empty list when the action succeeds and the same input list when it throws, so
    /// the caller's field keeps tracking rules that may still be installed.
    /// </summary>
    internal static List<ILabeled> RunRuleRemoval(List<ILabeled> currentRules,
        System.Action<List<ILabeled>> actionOnRules)
    {
        try
        {
            actionOnRules(currentRules);
            return new List<ILabeled>();
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed to remove DNS leak fix rules");
            return currentRules;
        }
    }

    #endregion
}
