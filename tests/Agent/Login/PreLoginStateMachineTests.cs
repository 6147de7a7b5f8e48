using System;
using System.Threading.Tasks;
using DorlaTor.Core.Http.Client;
using DorlaTor.Core.Ipc.Service;
using Ipc.ClientSession;
using PreLoginStates;
using PreLoginStorage;
using PreLogonStateMachine;
using Tests.Agent.Subsystems;
using VpnConnectorContract;
using Xunit;

namespace Tests.Agent.Login
{
    /// <summary>
    /// The pre-login (PLAP) flow's state machine, with recorders for the client session, the VPN
    /// connector and the HTTP client. The authorization step is left out, so a test goes from
    /// Authenticate to Login on its own Authenticated trigger.
    /// </summary>
    public class PreLoginStateMachineTests
    {
        private sealed class WithoutAuthorization : PreLoginStateMachine
        {
            public WithoutAuthorization(IClientSession clientSession, IVpnConnector vpnConnector)
                : base(clientSession, vpnConnector, new InMemoryPreLoginStateStore(),
                    Recorder<IHttpClientWrapper>.Create().Proxy, Recorder<IServiceMonitorSvc>.Create().Proxy)
            {
            }

            protected override Task<TriggerInstance> EnterAuthenticate() => Task.FromResult<TriggerInstance>(null);
        }

        private static async Task<bool> WaitForState(PreLoginStateMachine machine, PreLoginFlowState state, Func<Task> act)
        {
            var reached = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            machine.StateChanged += (_, e) =>
            {
                if (e.NewState == state)
                {
                    reached.TrySetResult(true);
                }
            };
            await act();
            return await Task.WhenAny(reached.Task, Task.Delay(TimeSpan.FromSeconds(5))) == reached.Task;
        }

        [Fact]
        public async Task A_client_session_that_fails_to_start_ends_the_login_in_error()
        {
            var (session, sessionRecorder) = Recorder<IClientSession>.Create();
            sessionRecorder.Answers[nameof(IClientSession.Start)] = _ => throw new InvalidOperationException("session start failed");
            var machine = new WithoutAuthorization(session, Recorder<IVpnConnector>.Create().Proxy);

            await machine.StartAsync("tenant", "https://auth.example", "https://host.example", "prod");
            bool failed = await WaitForState(machine, PreLoginFlowState.Error, () => machine.AuthenticatedAsync("id-token"));

            Assert.True(failed, $"state is {machine.CurrentState}");
            Assert.Single(sessionRecorder.Of(nameof(IClientSession.Start)));
        }
    }
}
