using System.IO;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Vpn;
using TunnelRouteManagement;
using Vpn.Protocols;
using WireGuardTunnels;

namespace WireGuardFactories
{
    /// <summary>
    /// Creates the <see cref="IVpnProtocol"/> implementation for a protocol type. Only WireGuard
    /// is supported; any other protocol yields <c>null</c>.
    /// </summary>
    internal sealed class WireGuardProtocolFactory : IVpnProtocolFactory
    {
        /// <summary>
        /// The native library path is resolved next to the executable, and the same adapter name is
        /// passed to both the API wrapper and the protocol so they address one adapter.
        /// </summary>
        public IVpnProtocol? CreateProtocol(ProtocolType protocol) => protocol switch
        {
            ProtocolType.WireGuard => new WireGuardProtocol(
                new Zenrora.WireGuard.API.WireGuardAPI(
                    Path.Combine(DorlaTorProcess.ExeDir, "wireguard.dll"),
                    DorlaTorProcess.WireGuardAdapterName,
                    NLog.LogManager.GetLogger("wireguard")),
                DorlaTorProcess.WireGuardAdapterName,
                DorlaTorProcess.WireGuardAdapterGuid,
                new WindowsTunnelRouter()),
            _ => null,
        };
    }
}
