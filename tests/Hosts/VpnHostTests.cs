using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using DorlaTor.Core.Vpn;
using Xunit;

namespace Tests.Hosts;

public class VpnHostTests
{
    private sealed class EventsHub : IVpnHostEventsHub
    {
        public readonly TaskCompletionSource<VpnHostStatusEvent> Received = new();

        public void ReportEvent(VpnHostStatusEvent statusEvent) => Received.TrySetResult(statusEvent);
    }

    [Fact]
    public async Task VpnHostAnswersOverItsPipeAndReportsATunnelItCannotStart()
    {
        using var host = new HostProcess("Zenrora.VpnHost.dll");
        using var client = new IpcClient(host.ProductName + "_vpnhost_pipe", true, new ProcessVerifierWrapper());
        using var invoker = new ClientCallInvoker(client);
        var events = new EventsHub();
        invoker.Subscribe(typeof(IVpnHostEventsHub), events);
        await client.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var vpnHost = new SvcClientFactory(invoker).Create<IVpnHostSvc>();

        await vpnHost.SetLogSeverity("debug").WaitAsync(TimeSpan.FromSeconds(10));
        // No wireguard.dll beside the host: the protocol cannot be created, and the host reports
        // the attempt as disconnected with the caller's instance id.
        await vpnHost.StartTunnel(new StartTunnelArgs
        {
            Protocol = ProtocolType.WireGuard,
            TunnelInstanceId = 42,
            Config = new WireGuardTunnelConfig(),
        }).WaitAsync(TimeSpan.FromSeconds(10));

        var reported = await events.Received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(VPNConnectionState.Disconnected, reported.State);
        Assert.Equal(ConnectionErrorType.Unexpected, reported.Error);
        Assert.Equal(42, reported.TunnelInstanceId);

        await vpnHost.Shutdown();
        Assert.True(host.Process.WaitForExit(15000));
    }
}
