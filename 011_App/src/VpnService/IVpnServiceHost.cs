/*
 * Extends DorlaTor.Core.Ipc.Service.IVpnSvc with the host side of a VPN connection state machine:
 * a state-changed event and current state, awaiting a given state, network and DNS updates,
 * trusted-network and Wi-Fi handlers, gateway and forced-upgrade status, sleep, reconnect, launch
 * and callback registration.
 */
using System;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.StateMachine;
using DorlaTor.Core.Vpn;
using ApplyResults;
using ApplyResult = global::GatewayDial.ApplyResult;

namespace VpnService
{
    public interface IVpnServiceHost : DorlaTor.Core.Ipc.Service.IVpnSvc
    {
        /// <summary>
        /// The event args come from StateMachineBase2 closed over VPNConnectionState and
        /// VpnConnectionTrigger, the same state type that CurrentConnectionState and WhenInState
        /// use.
        /// </summary>
        event EventHandler<StateMachineBase2<VPNConnectionState, VpnConnectionTrigger>.StateChangedEventArgs> StateChanged;

        VPNConnectionState CurrentConnectionState { get; }

        ProtocolType CurrentProtocol { get; }

        Task<VPNConnectionState> WhenInState(VPNConnectionState state);

        void UpdateVpnNetworks(VpnNetworks networks);

        VPNConfigBase UpdateRestrictedNetworkParams(int value, string name);

        void UpdateCustomDnsSuffixesRegional(string[] suffixes);

        void OnTrustedNetworkDisconnected(object sender, EventArgs e);

        /// <summary>
        /// This handler takes its second argument as object, unlike the EventArgs of the
        /// neighbouring handlers.
        /// </summary>
        void OnTrustedNetworkConnected(object sender, object e);

        void OnWifiConnectRequired(object sender, EventArgs e);

        (string, string, bool, ProtocolType) GetLastUsedNetworkIdAndName();

        (string, string, string, string) GetGatewayInfo();

        /// <summary>
        /// ApplyResult is aliased to GatewayDial.ApplyResult, so this property has that type.
        /// </summary>
        ApplyResult GatewayDialStatus { get; }

        Task ConnectVpnToLatestNetwork();

        Task ChangeAlwaysOn(bool enabled);

        Task ForceUpgrade();

        bool IsConnectBlockedByForcedUpgrade { get; }

        event EventHandler ForcedUpgradeRequested;

        Task SetPreLoginMode(bool enabled);

        Task Reconnect(string reason);

        Task Sleep(bool sleeping);

        /// <summary>
        /// This is the only property in this interface with a setter.
        /// </summary>
        bool IsResumingAfterSleep { get; set; }

        Task Launch(bool silent);

        void RegisterCallback(IVpnSvcCallback callback);

        void UnregisterCallback(IVpnSvcCallback callback);
    }
}
