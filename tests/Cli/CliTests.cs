using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;
using ConsoleOutput;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json.Linq;
using Tests.Agent.Handlers;
using Xunit;
using CliProgram = uWeaGKoZKj3ZCxG1QHS.Program;

namespace Tests.Cli
{
    /// <summary>
    /// The CLI runs on the agent's main pipe name and writes to the console, so its tests run
    /// alone, after the parallel ones.
    /// </summary>
    [CollectionDefinition(nameof(CliCollection), DisableParallelization = true)]
    public class CliCollection
    {
    }

    /// <summary>
    /// The sign-in end the CLI talks to; the agent's own handlers answer its other calls.
    /// </summary>
    public class FakeAgentService : ILoginSvc
    {
        public LoginState State = new LoginState();
        public LoginArgs TokenLogin;
        public bool LoggedOut;
        /// <summary>
        /// When set, GetLoginStatus waits on it (and clears it) instead of answering.
        /// </summary>
        public TaskCompletionSource<LoginState> HeldStatus;
        public readonly TaskCompletionSource StatusHeld = new TaskCompletionSource();

        public Task<LoginCallResult> AutoLogin(AutoLoginArgs args) => Task.FromResult(new LoginCallResult());

        public Task<LoginCallResult> Login(LoginArgs args) => Task.FromResult(new LoginCallResult());

        public Task<LoginCallResult> ImplicitLogin(LoginArgs args) => Task.FromResult(new LoginCallResult());

        public Task<LoginCallResult> LoginWithSSO(LoginArgs args) => Task.FromResult(new LoginCallResult());

        public Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args)
        {
            TokenLogin = args;
            return Task.FromResult(new LoginCallResult { LoginSucceeded = true });
        }

        public Task<LoginState> GetLoginStatus()
        {
            var held = HeldStatus;
            HeldStatus = null;
            if (held == null)
            {
                return Task.FromResult(State);
            }
            StatusHeld.TrySetResult();
            return held.Task;
        }

        public Task Logout(LogoutNotification logoutNotification)
        {
            LoggedOut = true;
            return Task.CompletedTask;
        }

        public Task<TimeSpan> GetIdleTimeAsync() => Task.FromResult(TimeSpan.Zero);

        public Task UpdateIdleTimeAsync(TimeSpan idleTime) => Task.CompletedTask;

        public Task<bool> IsSecurityCheckNotNeededForSpecificSignIn() => Task.FromResult(false);
    }

    /// <summary>
    /// The VPN end of the service where a tunnel must come up: one network, a tunnel whose state
    /// changes are pushed to the clients as the real service does. (The agent's own VpnServiceHost,
    /// which the other network commands run on, can't connect here: see tests/Agent/Vpn.)
    /// </summary>
    public class FakeVpnService : IVpnSvc
    {
        private ServerCallInvoker Invoker;
        public VPNConnectionState State;
        public readonly List<string> Calls = new List<string>();

        private void SetState(VPNConnectionState state)
        {
            State = state;
            Invoker.BroadcastCallback(typeof(IVpnSvcCallback), nameof(IVpnSvcCallback.OnConnectionStateChanged), GetInfo());
        }

        private VpnConnectionInfo GetInfo() => new VpnConnectionInfo("n1", State, "10.0.0.2");

        public IVpnSvc Start(ServerCallInvoker invoker)
        {
            Invoker = invoker;
            return this;
        }

        public Task PushStateToClient()
        {
            SetState(State);
            return Task.CompletedTask;
        }

        public Task<VpnNetworks> GetVpnNetworksList() => Task.FromResult(new VpnNetworks
        {
            Networks = ImmutableArray.Create(new Location { Id = "n1", Name = "Office", IsPrivate = true })
        });

        public Task<VpnConnectionInfo> GetCurrentConnectionInfo() => Task.FromResult(GetInfo());

        public Task<(string, bool)> GetBestNetworkId() => Task.FromResult(("n1", false));

        public Task SelectNetwork((string, bool) network)
        {
            Calls.Add($"SelectNetwork {network.Item1} {network.Item2}");
            return Task.CompletedTask;
        }

        public Task SelectProtocol(ProtocolType protocol)
        {
            Calls.Add($"SelectProtocol {protocol}");
            return Task.CompletedTask;
        }

        public Task ConnectVpnByUser()
        {
            Calls.Add("ConnectVpnByUser");
            SetState(VPNConnectionState.Connected);
            return Task.CompletedTask;
        }

        public Task DisconnectVpn(DisconnectVpnArgs args)
        {
            Calls.Add("DisconnectVpn");
            SetState(VPNConnectionState.Disconnected);
            return Task.CompletedTask;
        }

        public Task DisConnectAll(DisconnectVpnArgs args) => Task.CompletedTask;

        public Task Terminate(string reason) => Task.CompletedTask;
    }

    [Collection(nameof(CliCollection))]
    public class CliTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The agent's handlers on the main pipe, with the tests-only sign-in and VPN ends.
        /// </summary>
        internal static Task<AgentHandlers> StartAgentAsync(FakeAgentService login, Func<ServerCallInvoker, IVpnSvc> vpn = null, UserProfile profile = null)
        {
            return AgentHandlers.StartAsync(agent =>
            {
                agent.Profiles.SetCurrentUserProfile(profile ?? new UserProfile());
                agent.Invoker.RegisterCallHandler(typeof(ILoginSvc), login);
                if (vpn != null)
                {
                    agent.Invoker.RegisterCallHandler(typeof(IVpnSvc), vpn(agent.Invoker));
                }
            });
        }

        /// <summary>
        /// The CLI runs in its own process, which ends with the command and drops its pending
        /// fire-and-forget (async void) calls. Here they outlive the command, so what they throw
        /// after the test's service is gone is kept out of the test host.
        /// </summary>
        private sealed class CommandProcessContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    try
                    {
                        d(state);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        SetSynchronizationContext(null);
                    }
                });
            }
        }

        internal static async Task<string> RunCliAsync(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Task command;
                var previous = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new CommandProcessContext());
                try
                {
                    command = CliProgram.RunAsync(args);
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
                await command.WaitAsync(Timeout);
            }
            finally
            {
                Console.SetOut(console);
                // --json replaces the shared output logger for the rest of the process.
                OutputLogger.SetInstance(new OutputLogger(false));
            }
            return output.ToString();
        }

        [Fact]
        public async Task AgentStatusPrintsTheServiceStateAsJson()
        {
            var agent = new FakeAgentService
            {
                State = new LoginState
                {
                    Status = LoginStatus.LoggedIn, UserName = "jane", TenantId = "acme", DpcCheckSucceeded = false,
                    SwgEnabled = true, WF_State = "Enabled", MP_State = "Disabled"
                }
            };
            using var service = await StartAgentAsync(agent);
            using var backend = new GeoIpBackend(200, "{\"ip\":\"203.0.113.5\",\"countryCode\":\"NL\"}");

            var json = JObject.Parse(await RunCliAsync("agent", "status", "--json"));

            Assert.Equal("jane", (string)json["UserName"]);
            Assert.Equal("acme", (string)json["TenantId"]);
            Assert.Equal("LoggedIn", (string)json["Status"]);
            Assert.Equal("203.0.113.5", (string)json["PublicIP"]);
            Assert.Equal("At Risk", (string)json["DPC"]);
            Assert.Equal("On", (string)json["SWG"]);
            Assert.Equal("Disabled", (string)json["MWP_State"]);
        }

        [Fact]
        public async Task NetworkConnectLeavesTheLiveTunnelThenConnectsWithTheProfileProtocol()
        {
            var vpn = new FakeVpnService { State = VPNConnectionState.Connected };
            using var service = await StartAgentAsync(new FakeAgentService(), vpn.Start, new UserProfile { ProtocolType = ProtocolType.WireGuard });

            string output = await RunCliAsync("network", "connect", "Office");

            Assert.Contains("Disconnecting... Connecting...  done.", output);
            Assert.Equal(new[] { "DisconnectVpn", "SelectNetwork n1 False", "SelectProtocol WireGuard", "ConnectVpnByUser" }, vpn.Calls);
        }

        [Fact]
        public async Task WithoutACommandItPrintsUsageAndCallsNoService()
        {
            string output = await RunCliAsync("agent");

            Assert.StartsWith("Usage: ", output);
            Assert.Contains(" - agent ", output);
        }

        [Fact]
        public async Task AuthWithATokenSignsInWithTheTokenAndTenantInsteadOfTheEmail()
        {
            var agent = new FakeAgentService();
            using var service = await StartAgentAsync(agent);

            string output = await RunCliAsync("agent", "auth", "--email", "jane@company.example", "--tenant", "acme", "--token", "t0k3n");

            Assert.Contains("Authenticating... success!", output);
            Assert.Equal("acme", agent.TokenLogin.tenantId);
            Assert.Equal("t0k3n", agent.TokenLogin.idToken);
            Assert.Null(agent.TokenLogin.email);
        }

        [Fact]
        public async Task LogoutIsRefusedWhenTheProfileDisablesSignOut()
        {
            var agent = new FakeAgentService { State = new LoginState { Status = LoginStatus.LoggedIn, LoginType = LoginType.Sso } };
            using var service = await StartAgentAsync(agent, profile: new UserProfile { DisableSignOut = true });

            string output = await RunCliAsync("agent", "logout");

            Assert.Contains("Service error: Sign out is disabled by admin", output);
            Assert.False(agent.LoggedOut);
        }

        [Fact]
        public async Task ACommandCutOffByADroppedPipeIsRunAgain()
        {
            var agent = new FakeAgentService
            {
                State = new LoginState { UserName = "jane" },
                HeldStatus = new TaskCompletionSource<LoginState>()
            };
            using var backend = new GeoIpBackend(200, "{\"ip\":\"203.0.113.5\"}");
            var first = await StartAgentAsync(agent);
            var run = RunCliAsync("agent", "status");

            // The first connection's profile load (refused here at the client's SID) is answered
            // before its pipe drops.
            await agent.StatusHeld.Task.WaitAsync(Timeout);
            await Task.Delay(500);
            first.Dispose();
            using var second = await StartAgentAsync(agent);
            string output = await run;

            Assert.Contains("Error accessing service, retrying 1 of 5...", output);
            Assert.DoesNotContain("retrying 2 of 5", output);
            Assert.Contains("User Name:                jane", output);
        }
    }
}
