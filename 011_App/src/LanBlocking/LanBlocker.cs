using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using NLog;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.NetworkFiltering;
using DorlaTor.Core;
using System.Net.Sockets;

namespace LanBlocking
{
    /// <summary>
    /// This class is responsible for blocking LAN traffic when VPN is connected
    /// and unblocking it when VPN is disconnected.
    /// It uses the netfilter to manage firewall rules and 
    /// it uses the network monitor to detect the change in the adapter/s config
    /// </summary>
    public partial class LanBlocker : BlockerBase
    {
        /// <summary>
        /// Represents a set of rules where the number in the rule name indicates the corresponding rules group. The name is used when applying rules to add them to the appropriate group and when deleting the existing rules within the same group.
        /// </summary>
        public struct RuleGroup
        {
            public List<NetworkInterface> Interfaces;
            public string Name;
        }

        protected RuleGroup[] RuleGroups;
        protected RuleGroupNumber ActiveGroup;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public List<FirewallRule> AppliedRules =  new List<FirewallRule>();
        /// <summary>
        /// The field is used to ensure that the Lan blocker func is also enabled and applied. 
        /// </summary>
        public bool Enabled;
        private readonly INetfilter netfilter;
        private readonly object _lock = new object(); //used to ensure thread saftey
        private INetworkMonitor _networkMonitor;
        private readonly InterfaceComparer interfaceComparer;

        //Checks whether the current network interfaces differ from the ones of the active rules group
        public bool InterfacesChanged()
        {
            // Get the current network interfaces.
            List<NetworkInterface> currentInterfaces = GetNetworkInterfaces();

            // Get the active network interfaces
            List<NetworkInterface> activeInterfaces = RuleGroups[(int)ActiveGroup].Interfaces;

            // Sort the interfaces based on their gateway and subnet mask to ensure consistent ordering.
            var sortedCurrentInterfaces = currentInterfaces
                .OrderBy(ni => ni.GetIPProperties().GatewayAddresses
                    .FirstOrDefault(ga => ga.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString())
                .ThenBy(ni => ni.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask.ToString());


            // Interfaces without an IPv4 gateway or mask sort with a null key; ties keep their
            // original order, so two adapters with equal keys in swapped positions still count as
            // a change.
            var sortedActiveInterfaces = activeInterfaces
                .OrderBy(ni => ni.GetIPProperties().GatewayAddresses
                    .FirstOrDefault(ga => ga.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString())
                .ThenBy(ni => ni.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask.ToString());



            // Both lists are ordered by the same keys first so the comparison does not depend on
            // the adapter order the system reports; a different count alone makes the result
            // false.
            var areSame = sortedCurrentInterfaces.SequenceEqual(sortedActiveInterfaces, interfaceComparer);

            // If the lists are different, store the current interfaces in the other rules group.
            if (!areSame)
            {
                // Flips 0 to 1 and 1 to 0; any other value of ActiveGroup also maps to 0.
                RuleGroupNumber otherRuleGroupNumber = (RuleGroupNumber)(((int)ActiveGroup == 0) ? 1 : 0);   //the other rules group (lan blocker 1 <==>2)
                // Side effect: a true result leaves the current interfaces stored in the inactive
                // group, ready for the next BlockLanNetwork call on that group.
                RuleGroups[(int)otherRuleGroupNumber].Interfaces = currentInterfaces;
                return true;
            }
            else
            {
                return false;
            }
        }
        public LanBlocker(INetfilter netfilter, INetworkMonitor networkMonitor)
        {
            //we need two diffrenet filtering rules groups- we need it because that way we can apply the new filtering rules and only after 
            //sucessfuly doing that we remove the old rules - so we can create multiple adapter without any downtime in the filtering rules
            this.netfilter = netfilter ?? throw new ArgumentNullException(nameof(netfilter));
            _networkMonitor = networkMonitor ?? throw new ArgumentNullException(nameof(networkMonitor));
            // Exactly two groups so the new rules can be applied in one group before the old group
            // is removed; index 0 and 1 are the only valid group numbers.
            RuleGroups = new RuleGroup[2];
            RuleGroups[(int)RuleGroupNumber.Group1] = new RuleGroup
            {
                Name = "LanBlocker_1",
                Interfaces = new List<NetworkInterface>()
            };
            RuleGroups[(int)RuleGroupNumber.Group2] = new RuleGroup
            {
                Name = "LanBlocker_2",
                Interfaces = new List<NetworkInterface>()
            };
            interfaceComparer = new InterfaceComparer();
        }

        public bool GetEnabled()
        {
            return Enabled;
        }

        public void SetEnabled(bool enabled)
        {
            Enabled = enabled;
        }

        public void Attach(IVpnConnection vpnConnection)
        {
            vpnConnection.AddStateChangedHandler(new EventHandler<VpnStateEventArgs>(OnVpnStateChanged));
        }

        public void BlockLanNetwork(RuleGroupNumber RuleGroupNumber)
        {
            // The object we use to hold all the Netfilter rules
            if((int)RuleGroupNumber >= (int)RuleGroupNumber.Group1 && (int)RuleGroupNumber <= (int)RuleGroupNumber.Group2) { 
                // The name tags each rule so the whole group can later be removed by name without
                // touching the other group.
                string LanBlockerName = RuleGroups[(int)RuleGroupNumber].Name;
                List<NetworkInterface> activeInterfaces = RuleGroups[(int)RuleGroupNumber].Interfaces;

                // Apply outgoing Ipv4 blocking rules
                AppliedRules.Clear();
                // Rules are kept in two lists so every rule of the first kind comes before every
                // rule of the second kind when merged, whatever the number of interfaces.
                List<FirewallRule> netfilterRules1 = new List<FirewallRule>();
                List<FirewallRule> netfilterRules2 = new List<FirewallRule>();

                (netfilterRules1, netfilterRules2) =  ApplyRulesToInterfaces(activeInterfaces, netfilterRules1, netfilterRules2, LanBlockerName);

                // Merge both rule lists
                AppliedRules.AddRange(netfilterRules1);
                AppliedRules.AddRange(netfilterRules2);


                _logger.Info("Applying LanBlocker rules.");
                // AppliedRules only tracks the most recently applied group; the previous group's
                // rules stay in the filter until removed by name.
                netfilter.ApplyFilterRules(AppliedRules, true);
            }
            else
            {
                _logger.Warn("Invalid enum RuleGroupNumber was received by method BlockLanNetwork");
            }
        }


        /// <summary>
        /// Only the first IPv4 unicast address and first IPv4 gateway of each adapter are used;
        /// adapters lacking either get no rules and are only logged.
        /// </summary>
        public (List<FirewallRule>, List<FirewallRule>) ApplyRulesToInterfaces(List<NetworkInterface> activeInterfaces,
                                                                List<FirewallRule> netfilterRules1,
                                                                List<FirewallRule> netfilterRules2,
                                                                string ? LanBlockerName = null)
        {

            foreach (var activeInterace in activeInterfaces)
            {
                // Lookup the IP properties of the adapter
                IPInterfaceProperties adapterConfig = activeInterace.GetIPProperties();

                // Find the first unicast address from all the assigned addresses
                UnicastIPAddressInformation? uniCastInfo = adapterConfig.UnicastAddresses.FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork);

                // Find the first gateway address from all the assigned addresses
                GatewayIPAddressInformation? gateWayInfo = adapterConfig.GatewayAddresses.FirstOrDefault(ga => ga.Address.AddressFamily == AddressFamily.InterNetwork);

                //This line checks if both uniCastInfo and gateWayInfo are not null. 
                //This ensures that the rules will only be set for interfaces that have both a unicast address and a gateway address.
                if (uniCastInfo != null && gateWayInfo != null)
                {
                    // Create rule to block IPv4 packets that originate from the
                    // local network and is going elsewhere apart from the gateway
                    NetfilterRule disabledIPv4BlockRule = netfilter.CreateIPv4BlockRule(gateWayInfo.Address, uniCastInfo.IPv4Mask, LanBlockerName);

                    // Add the generated rule to the list of rules
                    netfilterRules2.Add(disabledIPv4BlockRule);

                    // Create Ipv4 rules that allow packets from the gateway to all
                    // private networks (including subnet of the local interface)
                    NetfilterRule enabledIPv4BlockPreRule = netfilter.CreateIPv4BlockRule(gateWayInfo.Address, NfRuleLayerLevel.Ip, NfRuleDirection.Both, LanBlockerName);

                    // The same gateway is covered at both the IP and the application layer, in
                    // both directions.
                    NetfilterRule enabledIPv4BlockPostRule = netfilter.CreateIPv4BlockRule(gateWayInfo.Address, NfRuleLayerLevel.Application, NfRuleDirection.Both, LanBlockerName);

                    netfilterRules1.Add(enabledIPv4BlockPreRule);
                    netfilterRules1.Add(enabledIPv4BlockPostRule);
                }
                else
                {
                    _logger.Error("LanBlocker is skipping rule creation due to missing unicast or gateway address.");
                    // Skipped adapters remain in the group's interface list, so they still count
                    // in InterfacesChanged comparisons.
                    continue;
                }
            }
            return (netfilterRules1, netfilterRules2);
        }

        public void UnblockLanNetwork()
        {
            // Removes the active group only; the inactive group is assumed to hold no rules
            // because the swap already removed it.
            UnblockLanNetwork(ActiveGroup);
        }
        private void UnblockLanNetwork(RuleGroupNumber RuleGroupNumber)
        {
            if((int)RuleGroupNumber >= (int)RuleGroupNumber.Group1 && (int)RuleGroupNumber <= (int)RuleGroupNumber.Group2) { 
                string LanBlockerName = RuleGroups[(int)RuleGroupNumber].Name;
                _logger.Info("Reverting LanBlocker rules.");
                netfilter.RemoveFilterRulesFromGroup(LanBlockerName);
                // Cleared even though the removal is by group name, so the list never describes
                // rules that were removed.
                AppliedRules.Clear();
            }else
            {
                _logger.Warn("Invalid enum RuleGroupNumber was received by method UnApplyNetfilterRules");
            }
        }

        public virtual List<NetworkInterface> GetNetworkInterfaces()
        {
            var allInterfaces = NetworkInterfaceHelper.GetAllInterfaces();
            return FilterInterfaces(allInterfaces);
        }

        public List<NetworkInterface> FilterInterfaces(NetworkInterface[] allInterfaces)
        {

            // An adapter is kept only if it is up, is not loopback or tunnel, has a unicast
            // address and has a gateway other than all zeros; the tunnel exclusion keeps the VPN
            // adapter out of the rules.
            return allInterfaces
                    .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                           ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                           ni.OperationalStatus == OperationalStatus.Up &&
                           ni.GetIPProperties().UnicastAddresses.Any() &&
                           !(HasNoGatewayOrUnspecified(ni)))
                    .ToList();

        }

        //The method below is used for filtering out those network interface that has no default gateway (or default gateway set to 0.0.0.0).
        public bool HasNoGatewayOrUnspecified(NetworkInterface networkInterface)
        {
            var gateWayAddresses = networkInterface.GetIPProperties().GatewayAddresses;
            // An adapter without any gateway entry is treated the same as one whose gateways are
            // all zero.
            if (!gateWayAddresses.Any()) return true; // No gateway addresses

            // Check if all gateway addresses are 0.0.0.0
            return gateWayAddresses.All(address => IsZeroIP(address.Address));
        }


        /// <summary>
        /// Determines whether the specified IP address is a zero IP address (Ex.0.0.0.0).
        /// </summary>
        /// <param name="address">The IP address to check.</param>
        /// <returns>
        ///   <c>true</c> if the specified IP address is zero; otherwise, <c>false</c>.
        /// </returns>
        private bool IsZeroIP(System.Net.IPAddress address)
        {
            // Convert the IP address to bytes and check if all bytes are 0
            return address.GetAddressBytes().All(b => b == 0);
        }

        /// <summary>
        /// Handles a change in the network configuration reported by the network monitor.
        /// When the adapters configuration has changed, it applies new Netfilter rules 
        /// for the updated network configuration on the other rule group and subsequently removes the old rule group.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        public void OnNetworkChanged(object? sender, EventArgs e)
        {
            // Try to acquire the lock; if it is taken the rules are being removed due to VPN disconnection,
            // so we skip applying new rules instead of waiting
            if (Monitor.TryEnter(_lock))
            {
                // TryEnter is used instead of lock so a network change that arrives during
                // disconnection is dropped rather than reapplying rules after removal.
                try
                {
                    // Determine if there is a change in the adapter configuration
                    if (InterfacesChanged())
                    {
                        _logger.Info("Detected a change in adaper/s config during LAN blocking is already activated. ");
                        _logger.Info("Applying new Lan blocking rules for new adapters configuration...");

                        // 1. create new rules on the other network interface group
                        // 2. delete the rules on the active group where the old config is
                        int otherNetworkGroupNumber = (int)ActiveGroup == 0 ? 1 : 0;
                        RuleGroupNumber otherRuleGroup = (RuleGroupNumber)otherNetworkGroupNumber;
                        // Interfaces are read again here rather than reusing the list
                        // InterfacesChanged stored, so the applied rules reflect the newest state.
                        RuleGroups[(int)otherRuleGroup].Interfaces = GetNetworkInterfaces();
                        // New rules go in before the old group is removed, so there is no moment
                        // without blocking; reversing these two calls would open a gap.
                        BlockLanNetwork(otherRuleGroup);
                        UnblockLanNetwork(ActiveGroup);
                        // Switched only after both calls return, so if applying fails the active
                        // group still names the rules that are in place.
                        ActiveGroup = otherRuleGroup;
                    }
                }
                finally
                {
                    Monitor.Exit(_lock);
                }
            }
            else
            {
                _logger.Info("During unapplying blocking rules due to VPN disconnection and therefore applying new rules will be skipped.");
            }
        }

        private void OnVpnStateChanged(object? sender, VpnStateEventArgs e)
        {
            // With the blocker disabled, neither connection nor disconnection is handled, so rules
            // applied before disabling are not removed here.
            if (!GetEnabled())
            {
                _logger.Info("Skipped LanBlocker rules- since the LanBlocker is disabled");
                return;
            }

            if (e.GetState() == VPNConnectionState.Connected)
            {
                // Held across apply and subscribe so a network change event cannot run between
                // them against a half-built group.
                lock (_lock)
                {
                    RuleGroups[(int)ActiveGroup].Interfaces = GetNetworkInterfaces();
                    BlockLanNetwork(ActiveGroup);
                    _networkMonitor.Subscribe(this);
                }
            }

            if (e.GetState() == VPNConnectionState.Disconnected)
            {
                try
                {
                    // Unsubscribe happens before removal and under the lock, so no network change
                    // handler can re-add rules once the group is removed.
                    lock (_lock)
                    {
                        _networkMonitor.Unsubscribe(this);
                        UnblockLanNetwork(ActiveGroup);
                    }
                }
                catch (Exception ex)
                {
                    // Failures during disconnection are only written to the console and do not
                    // reach the caller or the NLog logger.
                    Console.WriteLine("An error occurred: " + ex.Message);
                }
            }
        }
    }
}
