using System;
using System.Linq;
using System.Net;
using DorlaTor.Service.NetworkFiltering;
using EventSubscriptions;
using KillSwitch;
using Netfilter.Firewall;
using NetworkFilterFacade;
using NetworkFilterRules;
using Xunit;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// The kill switch's rule sets as NetfilterRuleManager holds them (over the netfilter and WFP
    /// stand-ins), read back through NetworkFilterService, the IFirewallRuleManager Startup2
    /// registers. The switch's own state handlers run only on Windows 7 or later (IsEnabled reads
    /// the OS version), so the tests take the sets it builds for them. The rule store is static:
    /// these run alone.
    /// </summary>
    [Collection(nameof(Tests.Cli.CliCollection))]
    public class KillSwitchRulesTests : IDisposable
    {
        private static readonly IPAddress Sdp = IPAddress.Parse("10.0.0.1");
        private static readonly IPAddress Host = IPAddress.Parse("10.0.0.2");
        private static readonly IPAddress Api = IPAddress.Parse("10.0.0.3");
        private readonly string _savedApiHost = ConfigurationManager.AppSettings["WebApi.Host"];

        public KillSwitchRulesTests()
        {
            // The switch resolves the web API's host for its own allow rule: an address here.
            ConfigurationManager.AppSettings["WebApi.Host"] = $"https://{Api}";
        }

        public void Dispose()
        {
            ConfigurationManager.AppSettings["WebApi.Host"] = _savedApiHost;
        }

        private static (NfRuleAction, IPAddress, ushort)[] Shape(System.Collections.Generic.IEnumerable<object> rules) =>
            rules.Cast<FilterRule>().Select(r => (r.Action, r.RemoteAddressBytes == null ? null : new IPAddress(r.RemoteAddressBytes), r.RemotePort)).ToArray();

        [Fact]
        public void DisconnectedAlwaysOnSetAllowsTheSdpHostAndApiThenBlocksAll()
        {
            var rules = KillSwitchManager.BuildAlwaysOnRules(Sdp, Host, Api);

            Assert.Equal(new[] { (NfRuleAction.Allow, Sdp, (ushort)0), (NfRuleAction.Allow, Host, (ushort)0), (NfRuleAction.Allow, Api, (ushort)0), (NfRuleAction.Block, (IPAddress)null, (ushort)0) }, Shape(rules));
            Assert.All(rules, r => Assert.Equal("KillSwitch_2", r.GetGroupName()));
            // An address not known yet drops only its own exception, never the block.
            Assert.Equal(new[] { (NfRuleAction.Allow, Sdp, (ushort)0), (NfRuleAction.Allow, Api, (ushort)0), (NfRuleAction.Block, (IPAddress)null, (ushort)0) }, Shape(KillSwitchManager.BuildAlwaysOnRules(Sdp, null, Api)));
        }

        [Fact]
        public void ConnectedStateLiftsTheConnectingAndAlwaysOnRulesAndKeepsTheDefaults()
        {
            var firewall = new NetworkFilterService();
            var killSwitch = new KillSwitchManager(Recorder<IEventRegistry>.Create().Proxy, Fakes.EventReporter());

            killSwitch.SetHostAddress(Host.ToString());
            NetfilterRuleManager.ApplyRules(KillSwitchManager.BuildAlwaysOnRules(Sdp, Host, Api));
            Assert.True(firewall.IsRuleEnabled("KillSwitch_1"));
            Assert.True(firewall.IsRuleEnabled("KillSwitch_2"));

            NetfilterRuleManager.RemoveRulesByGroups("KillSwitch_1");
            Assert.False(firewall.IsRuleEnabled("KillSwitch_1"));
            Assert.True(firewall.IsRuleEnabled("KillSwitch_2"));

            killSwitch.SetHostAddress(Host.ToString());
            killSwitch.Disable();
            Assert.False(firewall.IsRuleEnabled("KillSwitch_1"));
            Assert.False(firewall.IsRuleEnabled("KillSwitch_2"));
            Assert.True(NetfilterRuleManager.HasOnlyDefaultRules());
        }

        /// <summary>
        /// The always-on set's allow rules differ only in their remote address: a store that holds
        /// the SDP server's rule does not take the host's or the API's for a duplicate of it, and
        /// the set keeps all of its rules through the rule manager's Distinct.
        /// </summary>
        [Fact]
        public void AllowRulesForOtherAddressesAreNotDuplicatesOfEachOther()
        {
            var rules = KillSwitchManager.BuildAlwaysOnRules(Sdp, Host, Api).ToArray();
            var store = new NetworkFilterCache.FirewallRuleStore();
            store.InsertRules(rules.Take(1), false);

            Assert.False(store.ContainsRule(rules[1]));
            Assert.False(store.ContainsRule(rules[2]));
            Assert.Equal(Shape(rules), Shape(rules.Distinct()));
        }

        /// <summary>
        /// A host firewall rule from the control plane whose destination has a prefix longer than
        /// an IPv4 address is rejected on its own; the other rules of the set are still taken.
        /// </summary>
        [Fact]
        public void AHostRuleWithAnOverlongPrefixIsRejectedAndTheOthersKept()
        {
            var rules = FirewallRuleParsing.FirewallRuleParser.ParseRules(new[]
            {
                new FirewallModels.FirewallRule { Protocol = "tcp", Action = "drop", Priority = 2, Destination = new() { "10.1.0.0/40" }, PortRange = new() { "8080" } },
                new FirewallModels.FirewallRule { Protocol = "tcp", Action = "drop", Priority = 1, Destination = new() { "10.1.0.0/16" }, PortRange = new() { "8080" } },
            });

            Assert.Equal("swglib-rule-1-tcp", Assert.Single(rules).Name);
        }
    }
}
