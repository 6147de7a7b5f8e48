using DorlaTor.Core.Ipc.Service;

namespace VpnClient
{
    /// <summary>
    /// A client for one VPN protocol; the handler in Listener receives its connection callbacks.
    /// </summary>
    public interface IVpnClient : ServiceContracts.IVpnStatusSource
    {
        VpnConnection.IVpnConnectionHandler Listener { get; set; }
        void Configure(DorlaTor.Core.Vpn.VPNConfigBase config);
        System.Threading.Tasks.ValueTask SendMessageAsync(string message);
        /// <summary>
        /// This overload picks a server for a location and returns its details.
        /// </summary>
        GeoModels.ServerInfo Configure(DorlaTor.Core.WebApiInterface.Location location);
        /// <summary>
        /// The source string names who asked for the connection; reconnect has the same meaning as
        /// in OnConnectVpn.
        /// </summary>
        System.Threading.Tasks.Task<DorlaTor.Core.Vpn.ConnectionErrorType> ConnectVpnAsync(string source, bool? reconnect);
        System.Threading.Tasks.Task DisconnectVpn(DisconnectVpnArgs args);
        bool IsConnected { get; set; }
        DorlaTor.Core.Ipc.Model.ProtocolType ProtocolType { get; }
        VpnConnectionInfo GetConnectionInfo(string id);
    }
}
