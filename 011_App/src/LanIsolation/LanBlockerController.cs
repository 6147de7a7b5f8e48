/*
 * Keeps LAN traffic blocked through firewall rules while a VPN connection is up, and removes those
 * rules when it drops. On a Connected state change the current adapters are stored in the active
 * rule group, and rules labelled with that group's name are added. While connected, each adapter
 * change event triggers a double-buffered swap: rules for the new adapter set are added under the
 * other group's name, the old group's rules are removed, and only then does ActiveGroup flip. On a
 * Disconnected change, monitoring stops and the active group's rules are removed. A shared lock
 * keeps VPN state handling and adapter-change handling from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using EventHandling;
using Firewall;
using LanMonitoring;
using MetadataLabels;
using Monitoring.Watchers;
using NetworkAdapters;
using NetworkFilterRules;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.NetworkFiltering;
using DorlaTor.Agent.Analytics;
using VpnControl;
using VpnEvents;

namespace LanIsolation
{
	public partial class LanBlockerController : INotificationHandler
	{
		/// <summary>
		/// Two slots indexed by casting RuleGroupNumber to int; one holds the adapters whose rules
		/// are in force, the other receives the next adapter set during a swap.
		/// </summary>
		protected RuleGroup[] RuleGroups;

		/// <summary>
		/// HandleEvent changes this only after the other slot's rules have been added and this
		/// slot's rules removed.
		/// </summary>
		protected RuleGroupNumber ActiveGroup;

		private static readonly Logger Log;

		/// <summary>
		/// Holds deny rules followed by allow rules from the latest apply; ApplyLanBlocking and
		/// RevertLanBlocking both clear it, whichever group they act on.
		/// </summary>
		public List<ILabeled> AppliedRules = new List<ILabeled>();

		/// <summary>
		/// Read only by OnVpnStateChanged, so when false both applying on connect and reverting on
		/// disconnect are skipped.
		/// </summary>
		public bool IsEnabled;

		private readonly IFirewallRuleManager firewallRuleManager;

		/// <summary>
		/// OnVpnStateChanged takes this with a blocking lock, while HandleEvent only tries it with
		/// TryEnter.
		/// </summary>
		private readonly object syncRoot = new object();

		private IMonitorWatcher monitorWatcher;

		private readonly YarkonEventReporter eventReporter;

		private readonly LanConnectivityMonitor lanConnectivityMonitor;

		private readonly IWifiScannerSvc wifiScanner;

		private readonly NetworkAdapterComparer adapterComparer;

		public struct RuleGroup
		{
			public string GroupName;

			public List<INetworkAdapter> Adapters;
		}

		/// <summary>
		/// Compares the live adapter set with the active group's set; when they differ, it stores
		/// the live list in the other group.
		/// </summary>
		public bool CheckAdaptersChanged()
		{
			List<INetworkAdapter> source = GetNetworkAdapters();
			List<INetworkAdapter> activeAdapters = RuleGroups[(int)ActiveGroup].Adapters;
			
			// Order by IPv4 gateway first, then by IPv4 mask
			var orderedSource = source.OrderBy(a => a.GatewayAddresses.FirstOrDefault(ga => ga.AddressFamily == AddressFamily.InterNetwork)?.ToString())
			                         .ThenBy(a => a.UnicastAddresses.FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask?.ToString());
			
			// Both sides are sorted the same way so the order in which interfaces are enumerated
			// does not matter; an adapter with no IPv4 gateway or mask gets a null key, which
			// sorts first.
			var orderedActiveAdapters = activeAdapters.OrderBy(a => a.GatewayAddresses.FirstOrDefault(ga => ga.AddressFamily == AddressFamily.InterNetwork)?.ToString())
			                             .ThenBy(a => a.UnicastAddresses.FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask?.ToString());
			
			// SequenceEqual also fails when the counts differ, so an added or removed adapter
			// counts as a change.
			bool adaptersChanged = !orderedSource.SequenceEqual(orderedActiveAdapters, adapterComparer);
			if (adaptersChanged)
			{
				RuleGroupNumber nextGroup;
				// Picks the group that is not active: LanBlocker_1 gives LanBlocker_2, and any
				// other value gives LanBlocker_1.
				if (ActiveGroup != RuleGroupNumber.LanBlocker_1)
				{
					nextGroup = RuleGroupNumber.LanBlocker_1;
				}
				else
				{
					nextGroup = RuleGroupNumber.LanBlocker_2;
				}
				RuleGroups[(int)nextGroup].Adapters = source;
			}
			return adaptersChanged;
		}

		/// <summary>
		/// Only the firewall manager and the monitor watcher are required; the reporter, LAN
		/// monitor and Wi-Fi scanner may be null and are checked at each use.
		/// </summary>
		public LanBlockerController(IFirewallRuleManager netfilter, IMonitorWatcher networkMonitor, YarkonEventReporter reporter, LanConnectivityMonitor lanMonitor, IWifiScannerSvc wifiScannerSvc)
		{
			firewallRuleManager = netfilter ?? throw new ArgumentNullException("netfilter");
			monitorWatcher = networkMonitor ?? throw new ArgumentNullException("networkMonitor");
			eventReporter = reporter;
			lanConnectivityMonitor = lanMonitor;
			wifiScanner = wifiScannerSvc;
			// The group names become the label on each rule built for that group and are what
			// RevertLanBlocking passes to RemoveRule, so they must stay distinct.
			RuleGroups = new RuleGroup[2]
			{
				new RuleGroup
				{
					GroupName = "LanBlocker_1",
					Adapters = new List<INetworkAdapter>()
				},
				new RuleGroup
				{
					GroupName = "LanBlocker_2",
					Adapters = new List<INetworkAdapter>()
				}
			};
			adapterComparer = new NetworkAdapterComparer();
		}

		public bool GetEnabled()
		{
			return IsEnabled;
		}

		public void SetEnabled(bool value)
		{
			IsEnabled = value;
		}

		/// <summary>
		/// OnVpnStateChanged starts adapter monitoring on connect and stops it on disconnect.
		/// </summary>
		public void SubscribeToConnectionChanges(IVpnConnection vpnConnectStateMonitor)
		{
			vpnConnectStateMonitor.AddStateChanged(OnVpnStateChanged);
		}

		/// <summary>
		/// Block the router-connected.
		/// Will create & insert rules to netfilter DB
		/// </summary>
		public void ApplyLanBlocking(RuleGroupNumber lanBlockerRgIndex, ApplyReason applyReason = ApplyReason.Auto)
		{
			string cmAddress = null;
			string ssid = null;
			DateTime utcNow = DateTime.UtcNow;
			// Only the Auto reason reports start, end and failure events; the swap in HandleEvent
			// passes Blocking, so it stays silent.
			bool reportsEvents = applyReason == ApplyReason.Auto;
			try
			{
				// An out-of-range group is logged and reported as an internal error but not
				// thrown, unlike failures inside the block.
				if (lanBlockerRgIndex >= RuleGroupNumber.LanBlocker_1 && lanBlockerRgIndex <= RuleGroupNumber.LanBlocker_2)
				{
					string groupName = RuleGroups[(int)lanBlockerRgIndex].GroupName;
					List<INetworkAdapter> adapters = RuleGroups[(int)lanBlockerRgIndex].Adapters;
					if (reportsEvents)
					{
						var networkInfo = GetNetworkInfo();
						cmAddress = networkInfo.Item1;
						ssid = networkInfo.Item2;
						eventReporter?.ReportEvent(ReportingEventV2.BuildNetworkLanIsolationEnableStartEvent(utcNow, cmAddress, ssid));
					}
					// The list is cleared before building, so if building throws it is left empty
					// rather than holding the previous rules.
					AppliedRules.Clear();
					List<ILabeled> denyRulesList = new List<ILabeled>();
					List<ILabeled> allowRulesList = new List<ILabeled>();
					// The group name is passed as the label argument. Example: two adapters that
					// each have an IPv4 address and gateway yield four deny rules and two allow
					// rules, so AppliedRules holds six entries, deny rules first.
					var builtRules = BuildFirewallRules(adapters, denyRulesList, allowRulesList, groupName);
					denyRulesList = builtRules.Item1;
					allowRulesList = builtRules.Item2;
					AppliedRules.AddRange(denyRulesList);
					AppliedRules.AddRange(allowRulesList);
					Log.Info("Applying LanBlocker rules.");
					firewallRuleManager.AddRules(AppliedRules, true);
					if (reportsEvents)
					{
						eventReporter?.ReportEvent(ReportingEventV2.BuildNetworkLanIsolationEnableEndEvent(DateTime.UtcNow, cmAddress, ssid));
					}
					return;
				}
				Log.Warn("Invalid enum RuleGroupNumber was received by method BlockLanNetwork");
				if (reportsEvents)
				{
					eventReporter?.ReportEvent(ReportingEventV2.BuildNetworkLanIsolationEnableFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(LanIsolationError.InternalError), cmAddress, ssid));
				}
				return;
			}
			catch (Exception exception)
			{
				// The exception is rethrown after logging and reporting, so callers such as
				// HandleEvent see the failure.
				Log.Error(exception, "Failed to enable LAN isolation");
				if (reportsEvents)
				{
					eventReporter?.ReportEvent(ReportingEventV2.BuildNetworkLanIsolationEnableFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(LanIsolationError.UnExpectedError), cmAddress, ssid));
				}
				throw;
			}
		}

		/// <summary>
		/// Takes each adapter's first IPv4 unicast address and first IPv4 gateway; the lists passed
		/// in are appended to and returned as the same instances.
		/// </summary>
		public (List<ILabeled>, List<ILabeled>) BuildFirewallRules(List<INetworkAdapter> activeAdapters, List<ILabeled> denyRulesList, List<ILabeled> allowRulesList, string bssid = null)
		{
			foreach (INetworkAdapter networkAdapter in activeAdapters)
			{
				UnicastAdapterAddress unicastAdapterAddress = networkAdapter.UnicastAddresses.FirstOrDefault((UnicastAdapterAddress ua) => ua.Address.AddressFamily == AddressFamily.InterNetwork);
				IPAddress gatewayAddress = networkAdapter.GatewayAddresses.FirstOrDefault((IPAddress ga) => ga.AddressFamily == AddressFamily.InterNetwork);
				if (unicastAdapterAddress != null && gatewayAddress != null)
				{
					// Builds one allow rule for the gateway with the adapter's mask, then deny
					// rules on the gateway in both directions at the IP and application layers:
					// two deny rules and one allow rule per adapter.
					FilterRule filterRule = firewallRuleManager.AddAllowRule(gatewayAddress, unicastAdapterAddress.IPv4Mask, bssid);
					allowRulesList.Add(filterRule);
					filterRule = firewallRuleManager.AddIpRule(gatewayAddress, NfRuleLayerLevel.Ip, NfRuleDirection.Both, bssid);
					FilterRule applicationDenyRule = firewallRuleManager.AddIpRule(gatewayAddress, NfRuleLayerLevel.Application, NfRuleDirection.Both, bssid);
					denyRulesList.Add(filterRule);
					denyRulesList.Add(applicationDenyRule);
				}
				else
				{
					// An adapter with only IPv6 addresses ends up here and contributes no rules.
					Log.Warn("LanBlocker is skipping rule creation due to missing unicast or gateway address.");
				}
			}
			return (denyRulesList, allowRulesList);
		}

		public void DisableLanBlocking()
		{
			// Auto makes the revert report events; ResetLanBlocking passes CloseProcess and
			// reverts silently.
			RevertLanBlocking(ActiveGroup, RevertReason.Auto);
		}

		public void ResetLanBlocking()
		{
			RevertLanBlocking(ActiveGroup, RevertReason.CloseProcess);
		}

		/// <summary>
		/// Removal is by group name, not by the entries held in AppliedRules.
		/// </summary>
		private void RevertLanBlocking(RuleGroupNumber lanBlockerRgIndex, RevertReason lanBlockerDisableCause)
		{
			string cmAddress = null;
			string ssid = null;
			DateTime utcNow = DateTime.UtcNow;
			// Only Auto reports events; VpnDisconnected and BlockingLanNetwork revert without
			// reporting.
			bool reportsEvents = lanBlockerDisableCause == RevertReason.Auto;
			try
			{
				if (lanBlockerRgIndex >= RuleGroupNumber.LanBlocker_1 && lanBlockerRgIndex <= RuleGroupNumber.LanBlocker_2)
				{
					if (reportsEvents)
					{
						var networkInfo = GetNetworkInfo();
						cmAddress = networkInfo.Item1;
						ssid = networkInfo.Item2;
						eventReporter?.ReportEvent(ReportingEventV2.BuildNetworkLanIsolationDisableStartEvent(utcNow, cmAddress, ssid));
					}
					string groupName = RuleGroups[(int)lanBlockerRgIndex].GroupName;
					Log.Info("Reverting LanBlocker rules.");
					firewallRuleManager.RemoveRule(groupName);
					AppliedRules.Clear();
					if (reportsEvents)
					{
						eventReporter?.ReportEvent(ReportingEventV2.BuildNetworkLanIsolationDisableEndEvent(DateTime.UtcNow, cmAddress, ssid));
					}
					return;
				}
				Log.Warn("Invalid enum RuleGroupNumber was received by method UnApplyNetfilterRules");
				if (reportsEvents)
				{
					eventReporter?.ReportEvent(ReportingEventV2.BuildNetworkLanIsolationDisableFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(LanIsolationError.InternalError), cmAddress, ssid));
				}
				return;
			}
			catch (Exception exception)
			{
				Log.Error(exception, "Failed to disable LAN isolation");
				if (reportsEvents)
				{
					eventReporter?.ReportEvent(ReportingEventV2.BuildNetworkLanIsolationDisableFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(LanIsolationError.DisableFailed), cmAddress, ssid));
				}
				throw;
			}
		}

		/// <summary>
		/// Queries device network interfaces for non-loopback, non-tunnel interfaces that are up,
		/// have a unicast address and a real gateway
		/// </summary>
		public virtual List<INetworkAdapter> GetNetworkAdapters()
		{
			INetworkAdapter[] allInterfaces = NetworkInterfaceHelper.GetAllInterfaces();
			return FilterAdapters(allInterfaces);
		}

		/// <summary>
		/// Keeps adapters that are up, are neither loopback nor tunnel, have at least one unicast
		/// address and have at least one non-zero gateway.
		/// </summary>
		public List<INetworkAdapter> FilterAdapters(INetworkAdapter[] allInterfaces)
		{
			return (from a in allInterfaces
				where a.InterfaceType != NetworkInterfaceType.Loopback && a.InterfaceType != NetworkInterfaceType.Tunnel && a.OperationalStatus == OperationalStatus.Up && a.UnicastAddresses.Any() && !HasNoRealGateway(a)
				select a).ToList();
		}

		public bool HasNoRealGateway(INetworkAdapter ca)
		{
			if (ca.GatewayAddresses.Count != 0)
			{
				return ca.GatewayAddresses.All(IsZeroAddress);
			}
			return true;
		}

		/// <summary>
		/// Gives the MAC address and SSID for event reports: the Wi-Fi values when an SSID is
		/// found, otherwise the LAN monitor's MAC with a null SSID, otherwise two nulls.
		/// </summary>
		private (string, string) GetNetworkInfo()
		{
			try
			{
				if (wifiScanner != null)
				{
					string ssid = wifiScanner.GetConnectedSsid();
					// An empty SSID is treated as not being on Wi-Fi and falls through to the LAN
					// monitor.
					if (!string.IsNullOrEmpty(ssid))
					{
						string wifiMacAddress = wifiScanner.GetWifiMacAddress();
						Log.Trace("LAN isolation - WiFi: MAC=" + wifiMacAddress + ", SSID=" + ssid);
						return (wifiMacAddress, ssid);
					}
				}
				if (lanConnectivityMonitor != null)
				{
					string macAddress = lanConnectivityMonitor.GetMacAddress();
					Log.Trace("LAN isolation - LAN: MAC=" + macAddress);
					return (macAddress, null);
				}
				Log.Trace("LAN isolation - No network connection");
				return (null, null);
			}
			catch (Exception exception)
			{
				// Errors are logged and swallowed, so gathering report details never stops
				// applying or reverting.
				Log.Warn(exception, "Failed to get network info for LAN isolation");
				return (null, null);
			}
		}

		private bool IsZeroAddress(IPAddress ia)
		{
			return ia.GetAddressBytes().All((byte a) => a == 0);
		}

		/// <summary>
		/// Reapply rules if an adapter was added or removed or its gateway changed
		/// </summary>
		public void HandleEvent(object sender, EventArgs e)
		{
			// TryEnter does not wait, so if VPN state handling holds the lock, this change event
			// is dropped rather than queued.
			if (Monitor.TryEnter(syncRoot))
			{
				try
				{
					if (CheckAdaptersChanged())
					{
						Log.Info("Detected a change in adaper/s config during LAN blocking is already activated. ");
						Log.Info("Applying new Lan blocking rules for new adapters configuration...");
						RuleGroupNumber nextGroup;
						if (ActiveGroup != RuleGroupNumber.LanBlocker_1)
						{
							nextGroup = RuleGroupNumber.LanBlocker_1;
						}
						else
						{
							nextGroup = RuleGroupNumber.LanBlocker_2;
						}
						// The adapter list is queried again here and replaces the one
						// CheckAdaptersChanged stored.
						RuleGroups[(int)nextGroup].Adapters = GetNetworkAdapters();
						// New rules go in before the old group is removed, so blocking never
						// lapses between the two steps.
						ApplyLanBlocking(nextGroup, ApplyReason.Blocking);
						RevertLanBlocking(ActiveGroup, RevertReason.BlockingLanNetwork);
						// This line is reached only if both calls succeed; an exception leaves
						// ActiveGroup on the old group and propagates once the finally block
						// releases the lock.
						ActiveGroup = nextGroup;
					}
				}
				finally
				{
					Monitor.Exit(syncRoot);
				}
			}
			else
			{
				Log.Info("During unapplying blocking rules due to VPN disconnection and therefore applying new rules will be skipped.");
			}
		}

		/// <summary>
		/// Blocks LAN access while connected to the VPN and
		/// restores it when the VPN disconnects
		/// </summary>
		private void OnVpnStateChanged(object sender, VpnStateChangedEventArgs e)
		{
			if (!GetEnabled())
			{
				Log.Info("Skipped LanBlocker rules- since the LanBlocker is disabled");
				return;
			}
			if (e.GetState() == VPNConnectionState.Connected)
			{
				// Unlike HandleEvent, this waits for the lock, so a swap already running finishes
				// first.
				lock (syncRoot)
				{
					// Refreshes the active group's adapters before applying with the default Auto
					// reason, which reports events; monitoring starts only after the rules are
					// added.
					RuleGroups[(int)ActiveGroup].Adapters = GetNetworkAdapters();
					ApplyLanBlocking(ActiveGroup);
					monitorWatcher.StartMonitoring(this);
				}
			}
			if (e.GetState() != VPNConnectionState.Disconnected)
			{
				return;
			}
			try
			{
				lock (syncRoot)
				{
					// Monitoring stops first, so adapter changes no longer trigger swaps once the
					// rules are removed.
					monitorWatcher.StopMonitoring(this);
					RevertLanBlocking(ActiveGroup, RevertReason.VpnDisconnected);
				}
			}
			catch (Exception ex)
			{
				// Failures while reverting on disconnect are written to the console instead of
				// propagating; failures on connect are not caught in this method.
				Console.WriteLine("An error occurred: " + ex.Message);
			}
		}

		static LanBlockerController()
		{
			Log = LogManager.GetCurrentClassLogger();
		}
	}
}
