/*
 * Adds an awaitable wait until a VPN service host reaches any one of several connection states.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.Vpn;

namespace VpnStateAwaiting
{
    public static class VpnStateExtensions2
    {
        private static readonly NLog.Logger logger;

        static VpnStateExtensions2()
        {
            logger = NLog.LogManager.GetCurrentClassLogger();
        }

        public static async Task<VPNConnectionState> WaitForAnyOfStates(this VpnService.IVpnServiceHost vpnConnectionSvc, params VPNConnectionState[] anyOfTheseStatesIsOk)
        {
            // WhenAny completes with the first state task to finish, so Result returns its state
            // without blocking. A faulted task rethrows at that point.
            var retState = await Task.WhenAny(anyOfTheseStatesIsOk.Select(state => vpnConnectionSvc.WhenInState(state)));
            return retState.Result;
        }
    }
}
