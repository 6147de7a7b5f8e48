/*
 * Holds at most one item behind a lock, so writers and a reader on different threads always see
 * pendingItem and hasItem change together.
 */
namespace Handoff
{
    /// <summary>
    /// Single-slot mailbox: the newest item overwrites an unread one, and a
    /// reader takes the pending item once.
    /// </summary>
    internal class OneShotSlot<T>
        : QueueContracts.IQueue<T>
    {
        private readonly object syncRoot = new object();
        private T pendingItem;
        private bool hasItem;

        public bool TryEnqueue2(T item)
        {
            lock (syncRoot)
            {
                // The item is stored before the check, so a second write replaces the unread one
                // but returns false. For example, enqueuing A then B returns true then false, and
                // a dequeue yields B.
                pendingItem = item;
                if (hasItem)
                {
                    return false;
                }
                hasItem = true;
                return true;
            }
        }

        public bool TryDequeue2(out T item)
        {
            lock (syncRoot)
            {
                if (!hasItem)
                {
                    item = default(T);
                    return false;
                }
                item = pendingItem;
                // Resetting to default drops the reference to the taken item, and the next enqueue
                // reports true again.
                pendingItem = default(T);
                hasItem = false;
                return true;
            }
        }
    }
}
