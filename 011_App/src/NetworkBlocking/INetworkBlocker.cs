/*
 * Declares a blocking flag getter and setter, plus a block applied per VPN connection.
 */
using VpnControl;

namespace NetworkBlocking
{
    public interface INetworkBlocker
    {
        bool IsBlocking();
        void SetBlocking(bool blocking);
        void ApplyVpnBlock(IVpnConnection connection);
    }
}
