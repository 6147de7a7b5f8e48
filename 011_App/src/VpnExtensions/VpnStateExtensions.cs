/*
 * Awaits a VPN service host until it reaches any one of the given states and returns the state
 * whose wait finished first.
 */
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.Vpn;
using System.Linq;
using VpnService;

namespace VpnExtensions
{
   public static class VpnStateExtensions
   {
      static readonly Logger Log = LogManager.GetCurrentClassLogger();

      public static async Task<VPNConnectionState> WhenAnyStateAsync(this IVpnServiceHost vpnConnectionSvc, params VPNConnectionState[] anyOfTheseStatesIsOk)
      {
         // One WhenInState task starts per state, and Result is read from the already-completed
         // winner. An empty array makes Task.WhenAny throw ArgumentException.
         var vpnConnectionState = (await Task.WhenAny(anyOfTheseStatesIsOk.Select(state => vpnConnectionSvc.WhenInState(state)))).Result;

         return vpnConnectionState;
      }
   }
}
