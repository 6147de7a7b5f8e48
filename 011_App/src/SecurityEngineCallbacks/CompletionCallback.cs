/*
 * Turns a one-shot completion callback into an awaitable result: the engine calls OnCompleted with
 * a status, and WaitForResultAsync yields that status.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SecurityEngineCallbacks
{
    internal class CompletionCallback : ICompletionCallback
    {
        private TaskCompletionSource<int> completionSource;

        public void OnCompleted([In] [MarshalAs(UnmanagedType.U4)] int result)
        {
            // Each instance completes once, because a second SetResult on the same source throws.
            completionSource?.SetResult(result);
        }

        public async Task<int> WaitForResultAsync()
        {
            int result = await completionSource.Task;
            return result;
        }

        public CompletionCallback()
        {
            completionSource = new TaskCompletionSource<int>();
        }
    }
}
