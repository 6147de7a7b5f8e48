/*
 * Turns incoming model rules into FirewallRules.FirewallRule objects. A rule is kept only with a
 * drop or allow action, a tcp or udp protocol, at least one valid IPv4 or "any" destination, and
 * at least one valid port range that touches no protected port. Any bad field rejects the whole
 * rule: the reason is logged through LogRejected and the rule is left out instead of failing the
 * call. Kept rules come back sorted by descending priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using ChinaProbeResults;
using Networking;
using FirewallPorts;
using FirewallDestinations;
using PortRange = FirewallPorts.PortRange;
using ApplyResult = global::FirewallRules.FirewallRuleAction;

namespace FirewallRuleParsing;

internal static class FirewallRuleParser
{
	private static readonly Logger Log;

	/// <summary>
	/// A port range covering any of these ports rejects its rule; IsProtectedPort checks a single
	/// port against the same set.
	/// </summary>
	private static readonly HashSet<int> ProtectedPorts;

	internal static bool IsProtectedPort(int port)
	{
		return ProtectedPorts.Contains(port);
	}

	/// <summary>
	/// Null or empty input returns an empty array. OrderByDescending is stable, so rules of equal
	/// priority keep their input order.
	/// </summary>
	public static IReadOnlyList<FirewallRules.FirewallRule> ParseRules(IReadOnlyList<FirewallModels.FirewallRule>? rules)
	{
		if (rules == null || rules.Count == 0)
		{
			return Array.Empty<FirewallRules.FirewallRule>();
		}
		List<FirewallRules.FirewallRule> builtRules = new List<FirewallRules.FirewallRule>();
		foreach (FirewallModels.FirewallRule? sourceRule in rules)
		{
			if (sourceRule != null && IsSupportedAction(sourceRule.Action) && TryBuildRule(sourceRule, out var rule))
			{
				builtRules.Add(rule);
			}
		}
		return builtRules.OrderByDescending((FirewallRules.FirewallRule r) => r.Priority).ToList();
	}

	/// <summary>
	/// The comparison ignores case. A null action matches neither value, so the rule is skipped
	/// without a log entry.
	/// </summary>
	private static bool IsSupportedAction(string action)
	{
		if (!string.Equals(action, "drop", StringComparison.OrdinalIgnoreCase))
		{
			return string.Equals(action, "allow", StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	/// <summary>
	/// Priority defaults to 1, and the name embeds the priority and the protocol text as given. A
	/// tcp rule of priority 5 is named swglib-rule-5-tcp, so two such rules share a name. Checks
	/// run in the order protocol, destinations, ports, and the first failure stops the build.
	/// </summary>
	private static bool TryBuildRule(FirewallModels.FirewallRule source, out FirewallRules.FirewallRule? rule)
	{
		rule = null;
		bool isTcp = string.Equals(source.Protocol, "tcp", StringComparison.OrdinalIgnoreCase);
		bool isUdp = string.Equals(source.Protocol, "udp", StringComparison.OrdinalIgnoreCase);
		int priority = source.Priority ?? 1;
		string ruleName = $"swglib-rule-{priority}-{source.Protocol}";
		if (!isTcp && !isUdp)
		{
			LogRejected(ruleName, "protocol='" + source.Protocol + "' is not 'tcp' or 'udp'");
			return false;
		}
		if (!TryParseDestinations(source.Destination, ruleName, out var destinations))
		{
			return false;
		}
		if (!TryParsePortRanges(source.PortRange, ruleName, source.Protocol, out var portRanges))
		{
			return false;
		}
		ApplyResult action = (string.Equals(source.Action, "drop", StringComparison.OrdinalIgnoreCase) ? ApplyResult.Drop : ApplyResult.Allow);
		FirewallRules.FirewallRule builtRule = new FirewallRules.FirewallRule
		{
			Name = ruleName,
			Priority = priority,
			Action = action,
			Destinations = destinations
		};
		// The single port list goes to the rule's own protocol, and the other protocol gets an
		// empty list, never null.
		builtRule.TcpPorts = isTcp ? portRanges : Array.Empty<PortRange>();
		builtRule.UdpPorts = isUdp ? portRanges : Array.Empty<PortRange>();
		// Enabled is taken from the source's Log flag and defaults to true when that flag is
		// unset.
		builtRule.Enabled = source.Log ?? true;
		rule = builtRule;
		return true;
	}

	/// <summary>
	/// "any", in any case, becomes a DestinationAddress with a null Cidr. Every other entry must
	/// parse as an IPv4 CIDR, and one blank, unparsable or IPv6 entry rejects the whole list.
	/// </summary>
	private static bool TryParseDestinations(IReadOnlyList<string>? entries, string ruleName, out IReadOnlyList<DestinationAddress>? destinations)
	{
		destinations = null;
		if (entries == null || entries.Count == 0)
		{
			LogRejected(ruleName, "destination[] is missing or empty");
			return false;
		}
		List<DestinationAddress> parsedDestinations = new List<DestinationAddress>();
		foreach (string entry in entries)
		{
			if (string.IsNullOrWhiteSpace(entry))
			{
				LogRejected(ruleName, "destination entry is empty");
				return false;
			}
			if (string.Equals(entry, "any", StringComparison.OrdinalIgnoreCase))
			{
				parsedDestinations.Add(new DestinationAddress
				{
					Cidr = null
				});
				continue;
			}
			if (!IpSubnet.TryParseCidr(entry, out var cidr))
			{
				LogRejected(ruleName, "destination '" + entry + "' is not 'any' or a valid CIDR");
				return false;
			}
			if (cidr.Address().AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
			{
				LogRejected(ruleName, "destination '" + entry + "' is IPv6; only IPv4 is supported");
				return false;
			}
			parsedDestinations.Add(new DestinationAddress
			{
				Cidr = cidr
			});
		}
		destinations = parsedDestinations;
		return true;
	}

	private static bool TryParsePortRanges(IReadOnlyList<string>? entries, string ruleName, string protocol, out IReadOnlyList<PortRange>? ranges)
	{
		ranges = null;
		if (entries == null || entries.Count == 0)
		{
			LogRejected(ruleName, "portRange[] is missing or empty");
			return false;
		}
		List<PortRange> parsedRanges = new List<PortRange>();
		foreach (string entry in entries)
		{
			if (!TryParsePortRange(entry, out var range))
			{
				LogRejected(ruleName, protocol + " port entry '" + entry + "' is not a valid port or range");
				return false;
			}
			if (OverlapsProtectedPort(range.Start, range.End, out var protectedPort))
			{
				LogRejected(ruleName, $"{protocol} range [{range.Start},{range.End}] overlaps protected port {protectedPort}");
				return false;
			}
			parsedRanges.Add(range);
		}
		ranges = parsedRanges;
		return true;
	}

	/// <summary>
	/// Accepts a single port, where "443" gives 443-443, or "low-high" with 1 &lt;= low &lt;= high
	/// &lt;= 65535. Port 0, reversed ranges such as "90-80", empty sides such as "-5" and values
	/// above 65535 all fail. "1-2-3" fails because "2-3" is not a number.
	/// </summary>
	internal static bool TryParsePortRange(string? text, out PortRange range)
	{
		range = default(PortRange);
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}
		int dashIndex = text!.IndexOf('-');
		if (dashIndex < 0)
		{
			if (ushort.TryParse(text, out var port) && port >= 1)
			{
				range = PortRange.Create(port, port);
				return true;
			}
			return false;
		}
		string lowerText = text.Substring(0, dashIndex);
		string upperText = text.Substring(dashIndex + 1);
		if (ushort.TryParse(lowerText, out var lowerPort) && lowerPort >= 1 && ushort.TryParse(upperText, out var upperPort) && lowerPort <= upperPort)
		{
			range = PortRange.Create(lowerPort, upperPort);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Reports the first protected port met in set order. For the range 60-90, any of 67, 68 or 80
	/// may be returned, because HashSet iteration order is not defined.
	/// </summary>
	private static bool OverlapsProtectedPort(ushort start, ushort end, out int port)
	{
		foreach (int protectedPort in ProtectedPorts)
		{
			if (protectedPort >= start && protectedPort <= end)
			{
				port = protectedPort;
				return true;
			}
		}
		port = 0;
		return false;
	}

	private static void LogRejected(string? ruleName, string reason)
	{
		Log.Info("[HostFirewall] Rejected rule \"" + ruleName + "\": " + reason);
	}

	static FirewallRuleParser()
	{
		Log = LogManager.GetCurrentClassLogger();
		ProtectedPorts = new HashSet<int> { 53, 67, 68, 80, 443, 1194, 1195, 5051, 50051, 51820 };
	}
}
