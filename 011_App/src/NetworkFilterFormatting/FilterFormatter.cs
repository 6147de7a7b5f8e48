/*
 * Turns network filter rules into one-line readable strings. Addresses stored as packed byte
 * arrays print as "Any" when they are null or all zeros. Enum values equal to zero print as a
 * given default text.
 */
using System;
using System.Net;
using DorlaTor.Service.NetworkFiltering;
using NamedItems;
using NetworkFilterRules;

namespace NetworkFilterFormatting
{
	public static class FilterFormatter
	{
		public static string ToRuleString(this FilterRule rule)
		{
			// The placeholder order differs from the argument order: {9}, the group name, is
			// printed first, and {2}, the address family, is printed last.
			return string.Format("({9}) {0} protocol:{1} locIp:{3}:{4} remIp:{5}:{6} remIpMask:{7} exe:{8} addrFam:{2}", rule.Action, EnumNameOrDefault(rule, rule.Protocol, "Any"), EnumNameOrDefault(rule, rule.GetAddressFamily(), "Any"), FormatIpAddress(rule.GetLocalAddress()), rule.GetLocalPort(), FormatIpAddress(rule.GetRemoteAddress()), rule.GetRemotePort(), FormatRemoteMask(rule), rule.GetProcessName() ?? "None", rule.GetName() ?? "no group");
		}

		/// <summary>
		/// Returns defaultText only when the value is the enum's zero value and a default is given.
		/// Otherwise Enum.GetName is used, which gives null for a value that is not defined.
		/// </summary>
		public static string EnumNameOrDefault<TEnum>(this INamedItem item, TEnum value, string defaultText = null) where TEnum : struct, Enum
		{
			if (default(TEnum).Equals(value) && defaultText != null)
			{
				return defaultText;
			}
			return Enum.GetName(typeof(TEnum), value);
		}

		static string FormatRemoteMask(FilterRule rule)
		{
			if (rule.GetRemoteMask() == null)
			{
				return "None";
			}
			if (rule.GetAddressFamily() == NfAddressFamily.None)
			{
				return "???";
			}
			int num = ((rule.GetAddressFamily() == NfAddressFamily.InterNetwork) ? 4 : 16);
			byte[] address = rule.GetRemoteMask();
			if (rule.GetRemoteMask().Length < num)
			{
				Array.Resize(ref address, num);
			}
			return new IPAddress(address).ToString();
		}

		internal static string FormatIpAddress(byte[] packed)
		{
			if (packed != null)
			{
				// An all-zero address is shown as the wildcard "Any", just like a null one.
				if (!Array.TrueForAll(packed, (byte value) => value == 0))
				{
					return new IPAddress(packed).ToString();
				}
				return "Any";
			}
			return "Any";
		}
	}
}
