using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorlaTor.Core.StateMachine;
using Xunit;

namespace Tests.CoreModels;

public class StateMachineBase2Tests
{
    private enum S { Idle, Working, Done }

    private enum T { Start, Finish, Stop }

    private sealed class Machine : StateMachineBase2<S, T>
    {
        public bool AllowStart = true;
        public bool RefuseStop;
        public readonly List<S> Cancelled = new List<S>();
        public readonly TaskCompletionSource<bool> Release = new TaskCompletionSource<bool>();
        public readonly TaskCompletionSource<bool> WorkingStarted = new TaskCompletionSource<bool>();

        public Machine() : base(S.Idle)
        {
            State(S.Idle).Transition(T.Start, () => AllowStart, S.Working);
            State(S.Working).Transition(T.Finish, S.Done).Transition(T.Stop, S.Idle);
            State(S.Done).Transition(T.Stop, S.Idle);
        }

        protected override bool OnTriggerFired(TriggerInstance trigger)
        {
            return !(RefuseStop && trigger.Type == T.Stop);
        }

        protected override async Task<TriggerInstance> OnStateChanged(S state)
        {
            if (state != S.Working)
            {
                return null;
            }

            WorkingStarted.TrySetResult(true);
            await Release.Task;
            return new TriggerInstance { Type = T.Finish };
        }

        protected override Task OnStateChangeHandlerCancelled(S state)
        {
            Cancelled.Add(state);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task AGuardOrOnTriggerFiredCanRefuseATrigger()
    {
        var machine = new Machine { AllowStart = false };
        await machine.TriggerStateChange(T.Start);
        Assert.Equal(S.Idle, machine.CurrentState);

        machine.AllowStart = true;
        machine.RefuseStop = true;
        await machine.TriggerStateChange(T.Start);
        await machine.TriggerStateChange(T.Stop);
        Assert.Equal(S.Working, machine.CurrentState);
    }

    [Fact]
    public async Task TheTriggerAStateHandlerReturnsIsFiredNext()
    {
        var machine = new Machine();
        var reachedDone = new TaskCompletionSource<bool>();
        machine.StateChanged += (sender, e) => { if (e.NewState == S.Done) reachedDone.TrySetResult(true); };

        await machine.TriggerStateChange(T.Start);
        machine.Release.SetResult(true);

        Assert.True(await reachedDone.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Empty(machine.Cancelled);
    }

    [Fact]
    public async Task LeavingAStateWhoseHandlerRunsCancelsItAndDropsItsTrigger()
    {
        var machine = new Machine();
        await machine.TriggerStateChange(T.Start);
        await machine.WorkingStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));

        await machine.TriggerStateChange(T.Stop);
        machine.Release.SetResult(true);
        await Task.Delay(200);

        Assert.Equal(new[] { S.Working }, machine.Cancelled);
        Assert.Equal(S.Idle, machine.CurrentState);
    }
}
