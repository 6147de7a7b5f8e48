/*
 * Wraps IVpnService calls so that any exception is logged at Trace level with the caller's member
 * name and then swallowed instead of reaching the caller. It also adds a helper that waits for the
 * first of several connection states. The compiler fills the CallerMemberName parameters when
 * callers leave them out, so log entries and default disconnect reasons name the calling method.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.Extensions
{
    public static class ConnectionServiceEx
    {
        static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Awaits ConnectVpnEx on the service with the same arguments. Because a failure still ends
        /// as a completed task, callers cannot tell success from failure.
        /// </summary>
        public static async Task ConnectVpnEx(this IVpnService vpnSvcEx, string networkId, ProtocolType protocol, bool isAuto, [System.Runtime.CompilerServices.CallerMemberName] string callingMethod = null)
        {
            try
            {
                await vpnSvcEx.ConnectVpnEx(networkId, protocol, isAuto);
            }
            catch (Exception ex)
            {
                log.Trace(ex,$"ConnectVpn threw exception: Calling method: {callingMethod}.");
            }
        }

        public static async Task DisconnectVpn(this IVpnService vpnSvcEx, DisconnectVpnArgs args,
            [System.Runtime.CompilerServices.CallerMemberName] string callingMethod = null)
        {
            try
            {
                // A reason set by the caller is kept. Only a null reason is replaced by the
                // calling member's name, and that change is written into the passed args object
                // itself.
                if (args.disconnectReason == null)
                {
                    args.disconnectReason = callingMethod;
                }
                await vpnSvcEx.DisconnectVpn(args);
            }
            catch (Exception ex)
            {
                log.Trace(ex,$"DisconnectVpn threw exception. Calling method: {callingMethod}.");
            }
        }

        public static async Task ConnectVpnToBestNetwork(this IVpnService vpnSvcEx, [System.Runtime.CompilerServices.CallerMemberName] string callingMethod = null)
        {
            try
            {
                await vpnSvcEx.ConnectVpnToBestNetwork();
            }
            catch (Exception ex)
            {
                log.Trace(ex,$"ConnectVpnToBestNetwork threw exception. Calling method: {callingMethod}.");
            }
        }

        public static async Task ConnectVpnToLatestNetwork(this IVpnService vpnSvcEx,
            [System.Runtime.CompilerServices.CallerMemberName] string callingMethod = null)
        {
            try
            {
                await vpnSvcEx.ConnectVpnToLatestNetwork();
            }
            catch (Exception ex)
            {
                log.Trace(ex,$"ConnectVpnToLatestNetwork threw exception. Calling method: {callingMethod}.");
            }
        }

        public static async Task<VPNConnectionState> WhenInAnyOfTheseStates(this IVpnService vpnConnectionSvc, params VPNConnectionState[] anyOfTheseStatesIsOk)
        {
            // Completes with the state whose WhenInState task finishes first, while the other
            // waits keep running. Unlike the wrappers above, nothing is caught here: an empty
            // array makes Task.WhenAny throw ArgumentException, and a faulted winning task throws
            // from Result.
            return (await Task.WhenAny(anyOfTheseStatesIsOk.Select(state=>vpnConnectionSvc.WhenInState(state)))).Result;
        }
    }
}
