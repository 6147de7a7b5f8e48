/*
 * Declares three listener callbacks. Two receive the reporter, a network id and the new connection
 * state; the third receives only a connection error type.
 */
namespace VpnEvents
{
	public interface IVpnConnectionListener
	{

		#region Methods

		void OnBeforeConnectionStateChanged(
						VpnEvents.IConnectionReporter reporter,
						string networkId,
						DorlaTor.Core.Vpn.VPNConnectionState newState);

		void OnConnectionStateChanged(
						VpnEvents.IConnectionReporter reporter,
						string networkId,
						DorlaTor.Core.Vpn.VPNConnectionState newState);

		void OnConnectionError(
						DorlaTor.Core.Vpn.ConnectionErrorType connErrorType);

		#endregion
	}

}
