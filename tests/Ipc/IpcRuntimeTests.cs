using System;
using System.Threading.Tasks;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using Xunit;

namespace Tests.Ipc
{
    public class IpcPoint
    {
        public int X { get; set; }

        public DateTime At { get; set; }
    }

    public interface IIpcTestSvc
    {
        Task<int> AddAsync(int a, int b);

        string Echo(string text);

        IpcPoint Move(IpcPoint point, int dx);

        void Fail();

        void Store(object value);
    }

    public interface IIpcTestCallbacks
    {
        void OnMoved(IpcPoint point);
    }

    public class IpcTestSvc : IIpcTestSvc
    {
        public async Task<int> AddAsync(int a, int b)
        {
            await Task.Yield();
            return a + b;
        }

        public string Echo(string text) => text;

        public IpcPoint Move(IpcPoint point, int dx) => new IpcPoint { X = point.X + dx, At = point.At };

        public void Fail() => throw new InvalidOperationException("refused");

        public void Store(object value)
        {
        }
    }

    public class IpcTestCallbacks : IIpcTestCallbacks
    {
        public readonly TaskCompletionSource<IpcPoint> Moved = new TaskCompletionSource<IpcPoint>();

        public void OnMoved(IpcPoint point) => Moved.TrySetResult(point);
    }

    public class IpcRuntimeTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private sealed class Verifier : IProcessVerifier
        {
            public bool Accept;

            public bool Verify(int processId) => Accept;
        }

        /// <summary>
        /// A server with the test handler and a connected client, on a pipe of its own.
        /// </summary>
        private sealed class Channel : IDisposable
        {
            public readonly string Name = "ipc_test_" + Guid.NewGuid().ToString("N");
            public readonly IpcServer Server;
            public readonly ServerCallInvoker ServerInvoker;
            public readonly IpcClient Client;
            public readonly ClientCallInvoker ClientInvoker;

            private Channel(IProcessVerifier verifier)
            {
                Server = new IpcServer(Name, null, verifier);
                ServerInvoker = new ServerCallInvoker(Server);
                ServerInvoker.RegisterCallHandler(typeof(IIpcTestSvc), new IpcTestSvc());
                Client = new IpcClient(Name, true);
                ClientInvoker = new ClientCallInvoker(Client);
            }

            public static async Task<Channel> OpenAsync(IProcessVerifier verifier = null)
            {
                var channel = new Channel(verifier);
                channel.Server.Start();
                await channel.Server.InitializationTask.WaitAsync(Timeout);
                await channel.Client.ConnectAsync().WaitAsync(Timeout);
                return channel;
            }

            public IIpcTestSvc Svc => new SvcClientFactory(ClientInvoker).Create<IIpcTestSvc>();

            public void Dispose()
            {
                ClientInvoker.Dispose();
                Client.Dispose();
                ServerInvoker.Dispose();
                Server.Dispose();
            }
        }

        [Fact]
        public async Task ProxyCallsReachTheRegisteredHandlerAndReturnItsResult()
        {
            using var channel = await Channel.OpenAsync();
            var svc = channel.Svc;
            var at = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

            Assert.Equal(5, await svc.AddAsync(2, 3).WaitAsync(Timeout));
            Assert.Equal("2024-05-06T07:08:09", svc.Echo("2024-05-06T07:08:09"));
            var moved = svc.Move(new IpcPoint { X = 1, At = at }, 4);
            Assert.Equal(5, moved.X);
            Assert.Equal(at, moved.At);
        }

        [Fact]
        public async Task BroadcastCallbackReachesTheSubscribersOfItsInterface()
        {
            using var channel = await Channel.OpenAsync();
            var subscriber = new IpcTestCallbacks();
            var unsubscribed = new IpcTestCallbacks();
            channel.ClientInvoker.Subscribe(typeof(IIpcTestCallbacks), subscriber);
            channel.ClientInvoker.Subscribe(typeof(IIpcTestCallbacks), unsubscribed);
            channel.ClientInvoker.Unsubscribe(typeof(IIpcTestCallbacks), unsubscribed);

            new IpcCallbackProxyFactory(channel.ServerInvoker).Create<IIpcTestCallbacks>().OnMoved(new IpcPoint { X = 7 });

            Assert.Equal(7, (await subscriber.Moved.Task.WaitAsync(Timeout)).X);
            Assert.False(unsubscribed.Moved.Task.IsCompleted);
        }

        [Fact]
        public async Task CallAfterTheServerStopsThrowsIpcDisconnectedException()
        {
            using var channel = await Channel.OpenAsync();
            var svc = channel.Svc;
            var disconnected = new TaskCompletionSource();
            channel.Client.OnDisconnected += (s, e) => disconnected.TrySetResult();

            channel.Server.Stop();

            await Assert.ThrowsAsync<IpcDisconnectedException>(() => svc.AddAsync(1, 1).WaitAsync(Timeout));
            await disconnected.Task.WaitAsync(Timeout);
            await Assert.ThrowsAsync<IpcDisconnectedException>(() => svc.AddAsync(1, 1).WaitAsync(Timeout));
        }

        [Fact]
        public async Task ServerErrorsComeBackAsIpcMethodThrownException()
        {
            using var channel = await Channel.OpenAsync();

            var thrown = Assert.Throws<IpcMethodThrownException>(() => channel.Svc.Fail());
            Assert.Equal(nameof(InvalidOperationException), thrown.ThrownExceptionTypeName);

            var missing = await Assert.ThrowsAsync<IpcMethodThrownException>(
                () => channel.ClientInvoker.ExecuteCallAsync(typeof(IIpcTestCallbacks), nameof(IIpcTestCallbacks.OnMoved), new IpcPoint()));
            Assert.Equal(nameof(MissingMethodException), missing.ThrownExceptionTypeName);
        }

        [Fact]
        public async Task ATypeNameOutsideTheProductIsRefused()
        {
            using var channel = await Channel.OpenAsync();

            await Assert.ThrowsAsync<IpcTypeNotAllowedException>(
                () => channel.ClientInvoker.ExecuteCallAsync(typeof(IIpcTestSvc), nameof(IIpcTestSvc.Store), new IpcPoint()));
        }

        [Fact]
        public async Task ServerReportsTheClientProcessOnConnectAndDisconnect()
        {
            string name = "ipc_test_" + Guid.NewGuid().ToString("N");
            using var server = new IpcServer(name, null, new Verifier { Accept = true });
            var connected = new TaskCompletionSource<int>();
            var disconnected = new TaskCompletionSource<int>();
            server.OnClientConnected += (s, e) => connected.TrySetResult(e.ClientPid);
            server.OnClientDisconnected += (s, e) => disconnected.TrySetResult(e.ClientPid);
            server.Start();
            await server.InitializationTask.WaitAsync(Timeout);

            var client = new IpcClient(name, false);
            await client.ConnectAsync().WaitAsync(Timeout);
            Assert.Equal(Environment.ProcessId, await connected.Task.WaitAsync(Timeout));
            client.Dispose();
            Assert.Equal(Environment.ProcessId, await disconnected.Task.WaitAsync(Timeout));
        }

        [Fact]
        public async Task AClientTheVerifierRefusesIsDroppedUnserved()
        {
            using var channel = await Channel.OpenAsync(new Verifier { Accept = false });
            bool connected = false;
            channel.Server.OnClientConnected += (s, e) => connected = true;

            await Assert.ThrowsAsync<IpcDisconnectedException>(() => channel.Svc.AddAsync(1, 1).WaitAsync(Timeout));
            Assert.False(connected);
        }

        [Fact]
        public async Task ClientConnectsAgainAfterThePipeBreaks()
        {
            using var channel = await Channel.OpenAsync();
            var reconnected = new TaskCompletionSource();
            channel.Client.OnReconnected += (s, e) => reconnected.TrySetResult();

            channel.Client.BreakPipe();

            await reconnected.Task.WaitAsync(Timeout);
            Assert.Equal("back", channel.Svc.Echo("back"));
        }

        [Fact]
        public async Task ASecondServerOnATakenNameFailsToStart()
        {
            using var channel = await Channel.OpenAsync();
            using var second = new IpcServer(channel.Name);

            second.Start();

            await Assert.ThrowsAnyAsync<Exception>(() => second.InitializationTask.WaitAsync(Timeout));
        }
    }
}
