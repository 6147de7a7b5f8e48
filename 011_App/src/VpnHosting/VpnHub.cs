/*
 * Streaming hub that exposes the VPN service to clients; apart from SetUiCallback, every call
 * forwards straight to IVpnService. SetUiCallback adds the connection to a callback group and
 * gives the service a logging proxy that broadcasts to that group. It then rebroadcasts the last
 * known state so the new client starts in sync.
 */
using System.Threading.Tasks;
using MagicOnion.Server.Hubs;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;

namespace VpnHosting
{
  public class VpnHub : StreamingHubBase<IVpnHub, IVpnSvcCallback>, IVpnHub, IVpnSvc
  {
    private IGroup callbackGroup;

    private readonly IVpnService vpnService;

    public IVpnService GetVpnService()
    {
      return this.vpnService;
    }

    public VpnHub(IVpnService vpnService)
    {
      this.vpnService = vpnService;
    }

      public async Task SetUiCallback()
      {
          IGroup group = await this.Group.AddAsync("callback");
          // Locking on the service object keeps the group field and the registered proxy set
          // together when several clients call this at once.
          lock (this.GetVpnService())
          {
              this.callbackGroup = group;
              this.GetVpnService().SetUiCallback(LoggingProxy.CreateProxy<IVpnSvcCallback>(this.Broadcast(this.callbackGroup)));
          }

          // The broadcast goes to the whole group, so clients that joined earlier also receive the
          // current state again.
          this.GetVpnService().BroadcastState(this.GetVpnService().ObtainLastState());
      }

      public Task ConnectVpn(string networkId, ProtocolType protocol, bool killSwitch)
    {
      return this.GetVpnService().InitVpnConnectionWithProtocol(networkId, protocol, true, killSwitch);
    }

      public Task DisconnectVpn()
      {
          return this.GetVpnService().DisconnectVpn();
      }

      public Task BeginDisconnectVpn()
      {
          return this.GetVpnService().BeginDisconnectVpn();
      }

      public Task ReconnectVpn()
      {
          return this.GetVpnService().ReconnectVpn();
      }

      public Task<VpnNetworks> GetVpnNetworksList()
      {
          return this.GetVpnService().GetVpnNetworksList();
      }

      public Task<VpnConnectionInfo> GetCurrentConnectionInfo()
      {
          return this.GetVpnService().GetCurrentConnectionInfo();
      }

      public Task<string> GetLatestNetworkId()
      {
          return this.GetVpnService().GetLatestNetworkId();
      }

      public Task<(string, bool)> GetBestNetworkId()
      {
          return this.GetVpnService().GetBestNetworkId();
      }
  }
}
