using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.NamedPipesIpc.Proxies
{
    /// <summary>
    /// Client of IVpnHostSvc: each call goes to the VpnHost over the call invoker's pipe.
    /// </summary>
    public class VpnHostSvcClient : IVpnHostSvc
    {
        private readonly IClientCallInvoker callInvoker;

        public VpnHostSvcClient(IClientCallInvoker callInvoker)
        {
            this.callInvoker = callInvoker;
        }

        public Task StartTunnel(StartTunnelArgs args)
        {
            return callInvoker.ExecuteCallAsync(typeof(IVpnHostSvc), nameof(StartTunnel), args);
        }

        public Task StopTunnel()
        {
            return callInvoker.ExecuteCallAsync(typeof(IVpnHostSvc), nameof(StopTunnel));
        }

        public Task SetLogSeverity(string severity)
        {
            return callInvoker.ExecuteCallAsync(typeof(IVpnHostSvc), nameof(SetLogSeverity), severity);
        }

        public Task Shutdown()
        {
            return callInvoker.ExecuteCallAsync(typeof(IVpnHostSvc), nameof(Shutdown));
        }
    }
}
