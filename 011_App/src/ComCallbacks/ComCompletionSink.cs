/*
 * Bridges a native completion callback to a Task: each sink owns one TaskCompletionSource,
 * OnCompleted sets its result and WaitForResultAsync awaits it, so one sink serves one operation.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;


namespace ComCallbacks
{
    internal class ComCompletionSink : ICompletionCallback
    {
        private TaskCompletionSource<int> completion;

        public void OnCompleted([In][MarshalAs(UnmanagedType.U4)] int result)
        {
            completion?.SetResult(result);
        }

        public async Task<int> WaitForResultAsync()
        {
            return await completion.Task;
        }

        public ComCompletionSink()
        {
            completion = new TaskCompletionSource<int>();
        }
    }
}
