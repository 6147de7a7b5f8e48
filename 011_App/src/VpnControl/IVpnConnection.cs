/*
 * Declares a VPN connection on top of VpnControlBase.IVpnControlBase: a settable status sink,
 * config application, connect and disconnect, connection details, gateway resolution, host
 * validation, login and permission checks.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using ApplyResults;
using VpnServiceContracts;
using IVpnService = global::VpnServices.IVpnService;
using ApplyResult = global::ConnectionResults.ApplyResult;

namespace VpnControl
{
    public interface IVpnConnection : VpnControlBase.IVpnControlBase
    {
        /// <summary>
        /// IVpnService is the alias for VpnServices.IVpnService, and ApplyResult, returned by
        /// ResolveGateway, is ConnectionResults.ApplyResult; aliases take precedence over
        /// same-named types in imported namespaces.
        /// </summary>
        IVpnService GetStatusSink();
        void SetStatusSink(IVpnService statusSink);
        void ApplyConfig(VPNConfigBase config);
        bool IsRestrictedConnection();
        /// <summary>
        /// option is a nullable bool, so callers can pass null as a third value besides true and
        /// false.
        /// </summary>
        Task<ConnectionErrorType> ConnectAndGetError(string context, bool? option);
        Task DisconnectVpn(DisconnectVpnArgs args);
        ProtocolType GetProtocolType();
        bool IsAutoConnectEnabled();
        void SetAutoConnectEnabled(bool enabled);
        string GetDeviceIdentifier();
        string GetConnectionName();
        string GetAccountName();
        int GetPort();
        ApplyResult ResolveGateway(Location location);
        ValueTask ValidateHostAsync(string host);
        VpnConnectionInfo FindConnectionInfo(string id);
        bool IsLoggedIn();
        Task<bool> CheckPermissionAsync(string name);
    }
}
