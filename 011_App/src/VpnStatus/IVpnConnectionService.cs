/*
 * Extends IVpnSvc with the current connection state, an observable of connection states, updates
 * to the network list, a lookup of the last used network, and connecting to the latest or best
 * network.
 */
using System;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;

namespace VpnStatus;

public interface IVpnConnectionService : IVpnSvc
{
	ConnectionStates ConnectionState { get; }

	IObservable<VPNConnectionState> CurrentAndFutureConnectionStates { get; }

	void UpdateVpnNetworks(VpnNetworks newVpnNetworks);

	ValueTuple<string, string, bool, ProtocolType> GetLastUsedNetworkIdAndName();

	Task ConnectVpnToLatestNetwork();

	Task ConnectVpnToBestNetwork();
}
