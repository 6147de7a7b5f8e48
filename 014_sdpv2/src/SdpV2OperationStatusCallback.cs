/*
 * Turns the one-shot COM completion callback into an awaitable task. Native code calls
 * operationCompleted, which completes the shared TaskCompletionSource. Callers await
 * waitCompletion to get that status, optionally bounded by a millisecond timeout and a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace sdpv2
{
    public class SdpV2OperationStatusCallback : api.interfaces.ISdpV2OperationStatusCallback
    {
        /// <summary>
        /// Can be completed only once: a second operationCompleted call throws
        /// InvalidOperationException from SetResult.
        /// </summary>
        readonly TaskCompletionSource<int> _taskCompletionSource = new TaskCompletionSource<int>();

        async Task<int> internalWaitCompletion([Optional]TimeSpan timeOut, [Optional]CancellationToken? cancellationToken)
        {
            // A zero or negative timeout means no time limit; for example, timeOut 0 gives
            // TotalMilliseconds 0 and skips the timed WaitAsync overloads.
            if (timeOut.TotalMilliseconds > 0)
            {
                if (cancellationToken != null)
                {
                        // WaitAsync throws TimeoutException or OperationCanceledException, but the
                        // source itself stays pending and can still complete later.
                        return
                            await _taskCompletionSource.Task.WaitAsync(timeOut, cancellationToken.Value);
                }
                else
                {
                    return
                            await _taskCompletionSource.Task.WaitAsync(timeOut);
                }
            }
            else
            {
                if (cancellationToken != null)
                {
                    return
                            await _taskCompletionSource.Task.WaitAsync(cancellationToken.Value);
                }
                else
                {
                    return
                            await _taskCompletionSource.Task;
                }
            }
        }

        /// <summary>
        /// When the arguments are omitted they default to 0 and null, so the wait is unbounded and
        /// cannot be cancelled.
        /// </summary>
        public async Task<int> waitCompletion([Optional]int timeOut, [Optional]CancellationToken? cancellationToken)
        {
            return await internalWaitCompletion(TimeSpan.FromMilliseconds(timeOut), cancellationToken);
        }

        public void operationCompleted([In][MarshalAs(UnmanagedType.Error)] int OperationStatus)
        {
            _taskCompletionSource.SetResult(OperationStatus);
        }
    }
}
