using System.Threading;
using System.Threading.Tasks;

namespace AsyncValueCells
{
    /// <summary>
    /// Thread-safe, single-value hand-off built on ManualResetEventSlim.
    /// </summary>
    public class AwaitableValue<T>
    {
        private readonly object syncRoot = new object();
        private readonly ManualResetEventSlim valueAvailable = new ManualResetEventSlim(false);
        private T value;

        /// <summary>
        /// Publishes the single value, replacing any previously stored value. Never blocks.
        ///
        /// The value is written under the lock and the event is signalled while still holding it.
        /// </summary>
        public void SetValue(T newValue)
        {
            // The value and the signal change together, so a reader that wakes always sees the
            // value that was just written.
            lock (syncRoot)
            {
                value = newValue;
                valueAvailable.Set();
            }
        }

        /// <summary>
        /// Resets the signal, so a later wait blocks until a new value is set.
        /// </summary>
        public void ClearValue()
        {
            // This does not take the lock and leaves the stored value in place. A SetValue that
            // races with it can be followed by the reset, and the new value then stays hidden
            // until the next set.
            valueAvailable.Reset();
        }

        /// <summary>
        /// Blocks (on a background thread) until a value is available or cancellation is
        /// requested, then returns the value.
        /// </summary>
        public Task<T> GetValueAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(
            () =>
            {
                // Cancellation throws OperationCanceledException here, and the returned task ends
                // as canceled.
                valueAvailable.Wait(cancellationToken);

                // Read under the lock. The event wait above stays outside the lock so producers
                // can still write and signal while we block.
                lock (syncRoot)
                {
                    return value;
                }
            }, cancellationToken);
        }
    }
}
