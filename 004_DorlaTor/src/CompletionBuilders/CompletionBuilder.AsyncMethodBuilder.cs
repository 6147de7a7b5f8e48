using System;
using System.Runtime.CompilerServices;

namespace CompletionBuilders
{
    /// <summary>
    /// The members the compiler calls on the builder of an async CompletionSignal method, under the
    /// names it calls them: Task is the signal, SetResult and SetException complete it.
    /// </summary>
    public partial class CompletionBuilder
    {
        public CompletionSignals.CompletionSignal Task => Signal();

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        public void SetResult() => SetResult2();

        public void SetException(Exception exception) => SetException2(exception);

        private sealed partial class StateMachineBox<TStateMachine>
        {
            /// <summary>
            /// Resumes the state machine: on the shared dispatcher's thread when one is set, else on
            /// the thread that completed the awaited task.
            /// </summary>
            public void Resume()
            {
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    stateMachine.MoveNext();
                    return;
                }
                dispatcher.Invoke(() => stateMachine.MoveNext());
            }
        }
    }
}
