/*
 * Bridges a single completion callback to a Task. The callback's integer result completes a
 * TaskCompletionSource, and WaitForResultAsync awaits that task.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AsyncResults
{
    internal class ResultSignal : ICompletionCallback
    {
        private TaskCompletionSource<int> completionSource;

        public ResultSignal()
        {
            completionSource = new TaskCompletionSource<int>();
        }

        public void OnCompleted([In, MarshalAs(UnmanagedType.U4)] int result)
        {
            // A TaskCompletionSource can complete only once, so a second OnCompleted call throws
            // InvalidOperationException.
            completionSource?.SetResult(result);
        }

        public async Task<int> WaitForResultAsync()
        {
            int result = await completionSource.Task;
            return result;
        }
    }
}
