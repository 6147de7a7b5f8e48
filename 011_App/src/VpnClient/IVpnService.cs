/*
 * Extends a base service contract with VPN control. Callers apply a configuration, connect to a
 * destination, which yields an error type, and disconnect with arguments. The contract also
 * exposes settable connection state and protocol.
 */
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;
using System.Threading.Tasks;

namespace VpnClient {
    
    public interface IVpnService : sVIDaREu3WiTj8pbh33.IServiceBase {
        a73U2aEENSvKiotrNYc.ConnectionState ConnectionState { get; set; }
        void ApplyConfig(global::DorlaTor.Core.Vpn.VPNConfigBase config);
        Task<DorlaTor.Core.Vpn.ConnectionErrorType> ConnectVpn(string destination, bool? option);
        Task DisconnectVpn(DisconnectVpnArgs args);
        ProtocolType Protocol { get; }
        bool IsConnected { get; set; }
        /// <summary>
        /// This overload takes a Location and returns a result, unlike the void overload that takes
        /// a config object.
        /// </summary>
        xLFAiiE18qinPCclkt3.ConfigResult ApplyConfig(Location location);
        ValueTask GetServerInfoAsync(string server);
        VpnConnectionInfo GetConnectionInfo(string server);
    }
}
