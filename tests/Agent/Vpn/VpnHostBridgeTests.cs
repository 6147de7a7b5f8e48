using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Security;
using DorlaTor.Core.Vpn;
using Tests.Hosts;
using TunnelControl;
using VpnHostBridge;
using VpnHostEvents;
using VpnHostIpc;
using Xunit;

namespace Tests.Agent.Vpn;

/// <summary>
/// The agent's side of the VpnHost: the controller, the VpnHost client and its pipe connector
/// and event relay, made as Startup2 makes them. The connector opens the pipe of this process's
/// product name, which a test sets for itself, so these run with the tests that run alone.
/// </summary>
[Collection(nameof(Tests.Cli.CliCollection))]
public class VpnHostBridgeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private static StartTunnelArgs TunnelArgs() => new StartTunnelArgs
    {
        Protocol = ProtocolType.WireGuard,
        TunnelInstanceId = 7,
        Config = new WireGuardTunnelConfig
        {
            PrivateKey = Convert.ToBase64String(new byte[32]),
            PublicKey = Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray()),
            Endpoint = "127.0.0.1:51820",
            Address = "10.64.0.2/32",
            AllowedIps = "10.64.0.0/16",
        },
    };

    /// <summary>
    /// The built VpnHost can't load wireguard.dll here; the disconnected status it reports for the
    /// attempt reaches the host status handlers that the controller registers on the VpnHost client.
    /// VpnHostClient.Start first creates and starts the VpnHost service through the service control
    /// manager (Windows only); the connect that follows it is made here.
    /// </summary>
    [Fact]
    public async Task TheVpnHostsReportOnATunnelComesBackThroughTheRelay()
    {
        const string productNameVariable = "Zenrora_ProductName";
        string productName = Environment.GetEnvironmentVariable(productNameVariable);
        using var vpnHost = new HostProcess("Zenrora.VpnHost.dll");
        Environment.SetEnvironmentVariable(productNameVariable, vpnHost.ProductName);
        try
        {
            var relay = new VpnHostEventRelay();
            using var connector = new VpnHostConnector(new ProcessVerifierWrapper(), relay);
            using var client = new VpnHostClient(connector, relay);
            var reported = new TaskCompletionSource<VpnHostStatusEvent>();
            client.AddHostStatusHandler((_, status) => reported.TrySetResult(status));

            await connector.ConnectAsync().WaitAsync(Timeout);
            await connector.Svc.StartTunnel(TunnelArgs()).WaitAsync(Timeout);

            var status = await reported.Task.WaitAsync(Timeout);
            Assert.Equal(VPNConnectionState.Disconnected, status.State);
            Assert.Equal(ConnectionErrorType.Unexpected, status.Error);
            Assert.Equal(7, status.TunnelInstanceId);
            await connector.Svc.Shutdown();
            Assert.True(vpnHost.Process.WaitForExit(15000));
        }
        finally
        {
            Environment.SetEnvironmentVariable(productNameVariable, productName);
        }
    }

    /// <summary>
    /// Here the VpnHost service can't be created, so the start fails before the pipe: the attempt
    /// ends as an internal failure and nothing keeps waiting for its handshake.
    /// </summary>
    [Fact]
    public async Task ATunnelWhoseHostCannotBeStartedFailsTheAttempt()
    {
        var relay = new VpnHostEventRelay();
        using var client = new VpnHostClient(new VpnHostConnector(new ProcessVerifierWrapper(), relay), relay);
        var controller = new WireGuardTunnelController(client);

        Assert.Equal(ConnectionErrorType.FailedInternal, await controller.StartTunnelAsync(TunnelArgs()).WaitAsync(Timeout));
        Assert.False(await controller.WaitForConnectionAsync().WaitAsync(Timeout));
    }
}
