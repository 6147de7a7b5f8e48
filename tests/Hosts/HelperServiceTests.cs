using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Native.Power;
using DorlaTor.Core.NamedPipesIpc;
using IpcClients;
using Xunit;

namespace Tests.Hosts;

public class HelperServiceTests
{
    private sealed class PowerReceiver : IPowerNotifications
    {
        public readonly TaskCompletionSource<uint> Display = new();

        public Task NotifyModernStandByStarted(DateTime eventTime) => Task.CompletedTask;

        public Task NotifyDisplayStatusChange(uint newState)
        {
            Display.TrySetResult(newState);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task HelperForwardsTheDisplayStateToTheAgentPipe()
    {
        // The helper reads the agent's pipe name from the product name; this run gets its own.
        string productName = "HelperTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        ServiceCallbackHandler helper;
        Environment.SetEnvironmentVariable("Zenrora_ProductName", productName);
        try
        {
            helper = new ServiceCallbackHandler();
        }
        finally
        {
            Environment.SetEnvironmentVariable("Zenrora_ProductName", null);
        }
        using var server = new IpcServer(productName + "_main_pipe");
        using var invoker = new ServerCallInvoker(server);
        var receiver = new PowerReceiver();
        invoker.RegisterCallHandler(typeof(IPowerNotifications), receiver);
        server.Start();
        await server.InitializationTask;

        await helper.ConnectAsync();
        await helper.SendCallAsync(typeof(IPowerNotifications), "NotifyDisplayStatusChange", 2u);

        Assert.Equal(2u, await receiver.Display.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task HelperServiceConnectsToTheAgentAndStopsWhenAsked()
    {
        using var host = new HostProcess("Zenrora.HelperService.dll");
        using var server = new IpcServer(host.ProductName + "_main_pipe");
        using var invoker = new ServerCallInvoker(server);
        var connected = new TaskCompletionSource();
        server.OnClientConnected += (_, _) => connected.TrySetResult();
        server.Start();
        await server.InitializationTask;
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // The helper subscribes right after it connects; the request is repeated until it stops.
        for (int i = 0; i < 50 && !host.Process.HasExited; i++)
        {
            invoker.BroadcastCallback(typeof(ICommonServiceCallbacks), nameof(ICommonServiceCallbacks.ServiceStopRequested));
            host.Process.WaitForExit(200);
        }
        Assert.True(host.Process.HasExited);
        Assert.Equal(0, host.Process.ExitCode);
    }
}
