using System;
using System.Net;

namespace VpnServiceContracts
{
    /// <summary>
    /// A connection status update, as VpnServiceContracts.IVpnConnectionService passes it to its
    /// status handler: the address of the WireGuard adapter.
    /// </summary>
    public class ConnectionEventArgs : EventArgs
    {
        public IPAddress WgAdapterIp { get; init; }
    }
}
