using System;

namespace VpnConnectorContract
{
    /// <summary>
    /// Starts the pre-logon VPN connection and reports its outcome through the two events, as
    /// Start returns at once. PreLoginTunnel implements it.
    /// </summary>
    public interface IVpnConnector
    {
        event EventHandler VpnConnectionSucceeded;

        event EventHandler VpnConnectionFailed;

        void Start();

        string GetConnectedNetworkId();

        bool IsAutoLocation();

        bool IsAlreadyConnected();
    }
}
