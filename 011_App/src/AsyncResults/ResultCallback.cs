/*
 * Turns a one-shot completion callback into an awaitable result. The callee passes an integer
 * status to OnCompleted, and GetResultAsync finishes with that value.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AsyncResults
{
    internal class ResultCallback : ICompletionCallback
    {
        /// <summary>
        /// Each instance holds one source, so it can carry only one result; SetResult throws if a
        /// result has already been set.
        /// </summary>
        private TaskCompletionSource<int> resultSource;

        public void OnCompleted([In][MarshalAs(UnmanagedType.U4)] int result)
        {
            resultSource?.SetResult(result);
        }

        public async Task<int> GetResultAsync()
        {
            // Finishes only after OnCompleted has supplied the status.
            return await resultSource.Task;
        }

        public ResultCallback()
        {
            resultSource = new TaskCompletionSource<int>();
        }
    }
}
