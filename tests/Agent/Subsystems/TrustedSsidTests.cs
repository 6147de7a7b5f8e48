using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Service;
using SessionEvents;
using UiCallbacks;
using VpnConnectionControl;
using WifiIpcService;
using Xunit;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;
using VpnServiceHost = VpnService.VpnServiceHost;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// Auto Wi-Fi security: with a session up, joining an open network asks VpnServiceHost for the
    /// tunnel once the backend's probe answers, unless its SSID is trusted. The Wi-Fi scanner
    /// (wlanapi) is a recorder; the probe is a loopback backend. The service settings and the
    /// backend host are shared, so these run alone.
    /// </summary>
    [Collection(nameof(Tests.Cli.CliCollection))]
    public class TrustedSsidTests : IDisposable
    {
        private readonly LoopbackServer _backend = new LoopbackServer(context => (context.Request.Url.AbsolutePath == "/api/v1/probe" ? 200 : 404, null));
        private readonly string _savedHost = ConfigurationManager.AppSettings["WebApi.Host"];
        private readonly bool _savedEnabled = ServiceSettings.Instance.TrustedSsidsEnabled;
        private readonly string[] _savedSsids = ServiceSettings.Instance.TrustedSsids;

        public TrustedSsidTests()
        {
            ConfigurationManager.AppSettings["WebApi.Host"] = _backend.Url;
        }

        public void Dispose()
        {
            _backend.Dispose();
            ConfigurationManager.AppSettings["WebApi.Host"] = _savedHost;
            ServiceSettings.Instance.TrustedSsidsEnabled = _savedEnabled;
            ServiceSettings.Instance.TrustedSsids = _savedSsids;
        }

        [Fact]
        public async Task OpenNetworkAsksForTheTunnelUnlessItsSsidIsTrusted()
        {
            (IWifiScannerSvc scanner, var wifi) = Recorder<IWifiScannerSvc>.Create();
            wifi.Answers["get_CurrentWifiStatus"] = _ => WifiStatus.Connected;
            wifi.Answers[nameof(IWifiScannerSvc.GetAccessPoints)] = _ => new List<WifiAccessPoint>
            {
                new WifiAccessPoint { SSID = "CafeNet", IsConnected = true, IsSecure = false },
            };
            var handler = new WifiSvcHandler(Recorder<IServerCallInvoker>.Create().Proxy,
                new UiCallbackProxy(Recorder<ISvcToUiCallbacks>.Create().Proxy), scanner, Fakes.EventReporter());
            var vpn = new VpnConnectionStateMachine(Fakes.EventReporter());
            _ = new VpnServiceHost(vpn, Array.Empty<VpnControl.IVpnConnection>(), Recorder<IVpnSvcCallback>.Create().Proxy, null, null, null, handler);
            int requests = 0;
            handler.OnConnectRequired += (sender, args) => requests++;
            ServiceSettings.Instance.TrustedSsids = new[] { "cafenet" };
            ServiceSettings.Instance.TrustedSsidsEnabled = true;

            handler.SetEnabled(true);
            await ((ISessionListener)handler).OnSessionStarted(null);
            await handler.RunWifiSecurityCheck();
            await Task.Delay(200);
            Assert.Equal(0, requests);

            ServiceSettings.Instance.TrustedSsidsEnabled = false;
            await handler.RunWifiSecurityCheck();
            for (int i = 0; i < 500 && !vpn.IsNetworkAvailable(); i++)
            {
                await Task.Delay(10);
            }

            Assert.True(vpn.IsNetworkAvailable());
            Assert.Equal(1, requests);
        }
    }
}
