using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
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
using CliProgram = AgentCli.Program;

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
    /// The sign-in end, only where a test needs a state the agent's own LoginService can't reach
    /// here: every sign-in stops at the client's owner SID (OpenProcessToken), so it is never
    /// signed in, and it answers at once.
    /// </summary>
    public class FakeAgentService : ILoginSvc
    {
        public LoginState State = new LoginState();
        /// <summary>
        /// When set, GetLoginStatus waits on it (and clears it) instead of answering.
        /// </summary>
        public TaskCompletionSource<LoginState> HeldStatus;
        public readonly TaskCompletionSource StatusHeld = new TaskCompletionSource();

        public Task<LoginCallResult> AutoLogin(AutoLoginArgs args) => Task.FromResult(new LoginCallResult());

        public Task<LoginCallResult> Login(LoginArgs args) => Task.FromResult(new LoginCallResult());

        public Task<LoginCallResult> ImplicitLogin(LoginArgs args) => Task.FromResult(new LoginCallResult());

        public Task<LoginCallResult> LoginWithSSO(LoginArgs args) => Task.FromResult(new LoginCallResult());

        public Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args) => Task.FromResult(new LoginCallResult());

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

        public Task Logout(LogoutNotification logoutNotification) => Task.CompletedTask;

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
        /// The agent's handlers on the main pipe; the tests-only sign-in end when one is given.
        /// </summary>
        internal static Task<AgentHandlers> StartAgentAsync(FakeAgentService login = null, Func<ServerCallInvoker, IVpnSvc> vpn = null, UserProfile profile = null)
        {
            return AgentHandlers.StartAsync(agent =>
            {
                if (login != null)
                {
                    agent.Invoker.RegisterCallHandler(typeof(ILoginSvc), login);
                }
                if (vpn != null)
                {
                    agent.Invoker.RegisterCallHandler(typeof(IVpnSvc), vpn(agent.Invoker));
                }
            }, profile ?? new UserProfile());
        }

        /// <summary>
        /// The sign-in calls that reach the agent, as sent: method and arguments.
        /// </summary>
        private static ConcurrentQueue<(string Method, JArray Args)> SignInCalls(AgentHandlers agent)
        {
            var calls = new ConcurrentQueue<(string, JArray)>();
            string prefix = typeof(ILoginSvc).FullName + ".";
            agent.Server.OnMessage += (_, e) =>
            {
                if (e.Message.SubType?.StartsWith(prefix) == true)
                {
                    calls.Enqueue((e.Message.SubType.Substring(prefix.Length), JArray.Parse(e.Message.Content ?? "[]")));
                }
            };
            return calls;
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

        /// <summary>
        /// Before sign-in the agent's LoginService reports signed out, with the user and tenant of
        /// the profile it started with; the signed-in fields stay blank.
        /// </summary>
        [Fact]
        public async Task AgentStatusBeforeSignInIsSignedOutWithTheProfilesUser()
        {
            using var service = await StartAgentAsync(profile: new UserProfile { UserName = "jane", TenantId = "acme" });
            using var backend = new GeoIpBackend(200, "{\"ip\":\"203.0.113.5\"}");

            var json = JObject.Parse(await RunCliAsync("agent", "status", "--json"));

            Assert.Equal(("jane", "acme"), ((string)json["UserName"], (string)json["TenantId"]));
            Assert.Equal(LoginStatus.LoggedOut, Enum.Parse<LoginStatus>((string)json["Status"]));
            Assert.Equal(JTokenType.Null, json["DPC"].Type);
        }

        /// <summary>
        /// A signed-in status (the fake's: the agent can't sign in here) prints every field.
        /// </summary>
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
            using var service = await StartAgentAsync(null, vpn.Start, new UserProfile { ProtocolType = ProtocolType.WireGuard });

            string output = await RunCliAsync("network", "connect", "Office");

            Assert.Contains("Disconnecting... Connecting...  done.", output);
            Assert.Equal(new[] { "DisconnectVpn", "SelectNetwork n1 False", "SelectProtocol WireGuard", "ConnectVpnByUser" }, vpn.Calls);
        }

        /// <summary>
        /// A profile with no Always-On setting (the default one) still gives the whole status.
        /// </summary>
        [Fact]
        public async Task NetworkStatusWithoutAnAlwaysOnSettingPrintsTheStatus()
        {
            var vpn = new FakeVpnService { State = VPNConnectionState.Connected };
            using var service = await StartAgentAsync(null, vpn.Start);

            var json = JObject.Parse(await RunCliAsync("network", "status", "--json"));

            Assert.Equal("Office", (string)json["Network"]);
            Assert.Equal(JTokenType.Null, json["AlwaysOn"]?.Type);
        }

        /// <summary>
        /// The environment is stored as a domain (what `set production` writes), not a URL.
        /// </summary>
        [Fact]
        public async Task EnvironmentDisplayNamesAStoredDomain()
        {
            using var service = await StartAgentAsync();
            try
            {
                DorlaTor.Core.ConfigurationManager.UpdateEnvironment(DorlaTorProcess.ProductName + ".com");

                string output = await RunCliAsync("environment", "display");

                Assert.Contains("Production", output);
            }
            finally
            {
                File.Delete(Path.Combine(DorlaTorProcess.ExeDir, "environment.json"));
            }
        }

        [Fact]
        public async Task WithoutACommandItPrintsUsageAndCallsNoService()
        {
            string output = await RunCliAsync("agent");

            Assert.StartsWith("Usage: ", output);
            Assert.Contains(" - agent ", output);
        }

        /// <summary>
        /// A token is sent with the tenant instead of the email (LoginWithImplicitToken), an email
        /// with ImplicitLogin; the agent refuses both.
        /// </summary>
        [Fact]
        public async Task AuthWithATokenOrAnEmailIsRefusedByTheAgent()
        {
            using var service = await StartAgentAsync();
            var calls = SignInCalls(service);

            string output = await RunCliAsync("agent", "auth", "--email", "jane@company.example", "--tenant", "acme", "--token", "t0k3n");
            string byEmail = await RunCliAsync("agent", "auth", "--tenant", "acme", "--email", "jane@company.example");

            Assert.Contains("Implicit login disabled for security", output);
            Assert.Contains("Implicit login disabled for security", byEmail);
            var sent = calls.Where(c => c.Method != nameof(ILoginSvc.GetLoginStatus)).ToArray();
            Assert.Equal(new[] { nameof(ILoginSvc.LoginWithImplicitToken), nameof(ILoginSvc.ImplicitLogin) }, sent.Select(c => c.Method));
            var token = sent[0].Args[0];
            Assert.Equal(("acme", "t0k3n", JTokenType.Null), ((string)token["tenantId"], (string)token["idToken"], token["email"].Type));
        }

        /// <summary>
        /// With sign-out disabled by the profile the CLI sends no Logout.
        /// </summary>
        [Fact]
        public async Task LogoutIsRefusedWhenTheProfileDisablesSignOut()
        {
            using var service = await StartAgentAsync(profile: new UserProfile { DisableSignOut = true });
            var calls = SignInCalls(service);

            string output = await RunCliAsync("agent", "logout");

            Assert.Contains("Service error: Sign out is disabled by admin", output);
            Assert.DoesNotContain(calls, c => c.Method == nameof(ILoginSvc.Logout));
        }

        /// <summary>
        /// A logout before sign-in ends at once: the agent signs nothing out (the VPN is left alone).
        /// </summary>
        [Fact]
        public async Task LogoutBeforeSignInSignsNothingOut()
        {
            using var service = await StartAgentAsync();
            var calls = SignInCalls(service);

            string output = await RunCliAsync("agent", "logout");

            Assert.Contains("Logging out... done.", output);
            Assert.Contains(calls, c => c.Method == nameof(ILoginSvc.Logout));
            Assert.DoesNotContain(service.Vpn.Log, c => c.Member == nameof(IVpnSvc.Terminate));
        }

        /// <summary>
        /// The fake holds the status call (the agent's own answers at once) while the pipe drops.
        /// </summary>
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
            Assert.Contains("User Name:                jane", output);
        }
    }
}
