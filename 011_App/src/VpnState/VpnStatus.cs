/*
 * Immutable snapshot of a VPN's connected flag, connection state and timestamp, read through
 * accessor methods.
 */
namespace VpnStatusSnapshot
{
    public readonly struct VpnStatus
    {
        readonly bool isConnected;
        readonly DorlaTor.Core.Vpn.VPNConnectionState connectionState;
        /// <summary>
        /// Stored exactly as given; the constructor applies no unit or range check.
        /// </summary>
        readonly long timestamp;
        public bool IsConnected() => isConnected;
        public DorlaTor.Core.Vpn.VPNConnectionState ConnectionState() => connectionState;
        public long Timestamp() => timestamp;
        public VpnStatus(bool isConnected, DorlaTor.Core.Vpn.VPNConnectionState connectionState, long timestamp)
        {
            this.isConnected = isConnected;
            this.connectionState = connectionState;
            this.timestamp = timestamp;
        }
    }
}
