using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using AdapterEndpoints;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Vpn;
using DorlaTor.Service;
using Identification;
using TrustedWiredNetworks;
using UiCallbacks;
using VpnConnectionControl;
using Xunit;
using VpnServiceHost = VpnService.VpnServiceHost;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// Trusted wired networks: the monitor's decision from the gateway MAC, handed by
    /// TrustedWiredNetworkService to the UI and, through VpnServiceHost, to the VPN state machine
    /// (the wiring Startup2 gives them). Resolving the gateways' MACs takes the ARP and route
    /// tables (iphlpapi), so the gateway is given here through the monitor's own override point.
    /// </summary>
    public class TrustedNetworkTests
    {
        private sealed class GatewayMonitor : TrustedNetworks.TrustedNetworkMonitor
        {
            public byte[] GatewayMac;

            public GatewayMonitor()
                : base(Fakes.EventReporter(), new Lazy<ISdpChannel<SdpChannelState>>(() => null),
                    Recorder<IIdentifiable>.Create().Proxy, Recorder<ServerConnectivity.NetworkSettingsStore>.Create().Proxy)
            {
            }

            protected override void SubscribeNetworkChanges()
            {
            }

            protected override void ResolveGatewayPhysicalAddresses()
            {
                physicalAddressEntries.Clear();
                physicalAddressEntries.Add(new AdapterEndpointList(null, new List<Tuple<IPAddress, byte[]>>
                {
                    Tuple.Create(IPAddress.Parse("192.168.1.1"), GatewayMac),
                }));
            }
        }

        private static async Task Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(5))
            {
                await Task.Delay(10);
            }

            Assert.True(condition());
        }

        [Fact]
        public async Task TrustedGatewayHoldsAlwaysOnBackAndAnUntrustedOneReleasesIt()
        {
            var monitor = new GatewayMonitor { GatewayMac = new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x01 } };
            (ISvcToUiCallbacks ui, var uiCalls) = Recorder<ISvcToUiCallbacks>.Create();
            var service = new TrustedWiredNetworkService(monitor, new UiCallbackProxy(ui),
                Recorder<DeviceState.IDeviceContextState>.Create().Proxy, new UserConfigManager());
            var vpn = new VpnConnectionStateMachine(Fakes.EventReporter());
            _ = new VpnServiceHost(vpn, Array.Empty<VpnControl.IVpnConnection>(), Recorder<IVpnSvcCallback>.Create().Proxy, null, null, service);
            await vpn.TriggerStateChange(VpnConnectionTrigger.AlwaysOnChanged, true);
            bool? swgDisabled = null;
            monitor.AddTrustedNetworkConnected((sender, disabled) => swgDisabled = disabled);

            monitor.UpdateTrustedWiredSettings(new[]
            {
                new TrustedWiredNetworkSetting { Name = "office", MacAddress = "aa:bb:cc:dd:ee:01", Enabled = true, SwgEnabled = false },
                new TrustedWiredNetworkSetting { Name = "lab", MacAddress = "AA-BB-CC-DD-EE-02", Enabled = false, SwgEnabled = true },
            });
            monitor.SetEnabled(true);

            Assert.True(monitor.IsConnectedToTrustedNetwork());
            Assert.Equal("office", monitor.GetTrustedNetworkName());
            await Until(() => vpn.IsTrustedWiredNetwork());
            await Until(() => swgDisabled == true);
            Assert.False(vpn.CanConnectAlwaysOn());
            Assert.Equal("trustedWiredNetwork", vpn.GetCannotConnectReason());

            // A gateway whose definition is switched off is not trusted.
            monitor.GatewayMac = new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x02 };
            Assert.False(monitor.RecheckNetworkEnvironment());
            await Until(() => !vpn.IsTrustedWiredNetwork());
            vpn.CanConnectAlwaysOn();
            Assert.NotEqual("trustedWiredNetwork", vpn.GetCannotConnectReason());
            await Until(() => uiCalls.Of(nameof(ISvcToUiCallbacks.OnTrustedNetworkConnectionChanged)).Length == 2);
            Assert.Equal(new[] { new object[] { true }, new object[] { false } }, uiCalls.Of(nameof(ISvcToUiCallbacks.OnTrustedNetworkConnectionChanged)));
        }
    }
}
