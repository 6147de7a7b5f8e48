/*
 * Holds one rule as FirewallRuleParser builds it: name, priority, allow or drop action, IPv4
 * destinations, and TCP and UDP port ranges, one of which the parser leaves empty.
 */
using System;
using System.Collections.Generic;
using ChinaProbeResults;
using FirewallDestinations;
using FirewallPorts;
using PortRange = FirewallPorts.PortRange;
using ApplyResult = global::FirewallRules.FirewallRuleAction;

namespace FirewallRules;

public class FirewallRule
{
	public string Name { get; set; }

	public int Priority { get; set; }

	public ApplyResult Action { get; set; }

	public IReadOnlyList<DestinationAddress> Destinations { get; set; }

	public IReadOnlyList<PortRange> TcpPorts { get; set; }

	public IReadOnlyList<PortRange> UdpPorts { get; set; }

	/// <summary>
	/// The parser fills this from the source rule's Log flag.
	/// </summary>
	public bool Enabled { get; set; }
}
