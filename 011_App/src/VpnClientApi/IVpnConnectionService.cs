/*
 * Extends IVpnSvc with the current connection state and a resume-after-sleep flag. It starts
 * connections by protocol, by latest network or by best network, replaces the network list,
 * reports the last used network, and awaits a given state.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;

namespace VpnClientApi
{
	public interface IVpnConnectionService : IVpnSvc
	{
		ConnectionStates ConnectionState { get; }

		bool IsResumingAfterSleep { get; set; }

		Task ConnectVpnEx(string protocolName, ProtocolType protocolType, bool shouldUsePortForwardingServer);

		Task<VPNConnectionState> WhenInState(VPNConnectionState state);

		void UpdateVpnNetworks(VpnNetworks newVpnNetworks);

		(string NetworkId, string NetworkName, bool IsDeprecated, ProtocolType ProtocolType) GetLastUsedNetworkIdAndName();

		Task ConnectVpnToLatestNetwork();

		Task ConnectVpnToBestNetwork();

		void Finalize();
	}
}
