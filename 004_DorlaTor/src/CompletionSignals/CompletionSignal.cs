/*
 * Lets the type be returned from async methods built by CompletionBuilder while staying awaitable.
 * GetAwaiter, AsTask and the implicit Task conversion all expose the same TaskCompletionSource
 * task, which completes with null or faults when the builder finishes.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CompletionSignals
{
    /// <summary>
    /// Task-like type whose completion is driven by
    /// <see cref="CompletionBuilders.CompletionBuilder"/> and awaited by the caller.
    /// </summary>
    [AsyncMethodBuilder(typeof(CompletionBuilders.CompletionBuilder))]
    public class CompletionSignal
    {
        private readonly TaskCompletionSource<object> completionSource = new TaskCompletionSource<object>();

        internal TaskCompletionSource<object> CompletionSource()
        {
            return completionSource;
        }

        public Task AsTask()
        {
            return CompletionSource().Task;
        }

        public TaskAwaiter<object> GetAwaiter()
        {
            return CompletionSource().Task.GetAwaiter();
        }

        public static implicit operator Task(CompletionSignal signal)
        {
            return signal.AsTask();
        }
    }
}
