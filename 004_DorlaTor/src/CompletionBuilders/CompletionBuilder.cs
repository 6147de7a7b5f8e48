/*
 * Acts as the async method builder for CompletionSignal. Each builder owns one signal, which
 * SetResult2 and SetException2 complete through its TaskCompletionSource. The two await hooks
 * register a continuation built around a StateMachineBox. A dispatcher wrapper is kept in a static
 * field that every builder shares.
 */
using CompletionSignals;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using System;
using System.Runtime.CompilerServices;

namespace CompletionBuilders
{
    /// <summary>
    /// Builder backing <see cref="CompletionSignal"/>; bridges its completion source
    /// to the awaiter's continuation.
    /// </summary>
    public partial class CompletionBuilder
    {
        private readonly CompletionSignals.CompletionSignal signal = new CompletionSignals.CompletionSignal();

        private static IApplicationDispatcherWrapper dispatcher;

        public CompletionBuilder(IApplicationDispatcherWrapper dispatcherWrapper)
        {
            // The static dispatcher is set only by the first construction that finds it null.
            // Later constructions keep the existing one, so only SetDispatcher can replace it.
            if (dispatcher != null)
            {
                return;
            }
            dispatcher = dispatcherWrapper;
        }

        public static void SetDispatcher(IApplicationDispatcherWrapper dispatcherWrapper)
        {
            dispatcher = dispatcherWrapper;
        }

        public static CompletionBuilder Create()
        {
            return new CompletionBuilder(new ApplicationDispatcherWrapper());
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult2()
        {
            // SetResult completes the signal's task with null, which releases anything awaiting
            // GetAwaiter or AsTask. A second SetResult2 or SetException2 throws
            // InvalidOperationException because the source has already completed.
            Signal().CompletionSource().SetResult(null);
        }

        public void SetException2(Exception exception)
        {
            Signal().CompletionSource().SetException(exception);
        }

        [SpecialName]
        public CompletionSignals.CompletionSignal Signal()
        {
            return signal;
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.OnCompleted(CreateContinuation(stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            // Both hooks hand the awaiter the same kind of boxed continuation; this one differs
            // only in calling UnsafeOnCompleted.
            awaiter.UnsafeOnCompleted(CreateContinuation(stateMachine));
        }

        private Action CreateContinuation<TStateMachine>(TStateMachine stateMachine)
            where TStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            // Each await gets a new box holding the state machine value passed in, which gives the
            // Action a heap object to bind Resume to.
            StateMachineBox<TStateMachine> box = new StateMachineBox<TStateMachine>();
            box.stateMachine = stateMachine;
            return new Action(box.Resume);
        }

        private sealed partial class StateMachineBox<TStateMachine>
            where TStateMachine : IAsyncStateMachine
        {
            public TStateMachine stateMachine;
        }
    }
}
