/*
 * Wraps a Dictionary behind a ReaderWriterLockSlim so several threads can read at once while
 * writes are exclusive. Reads take the read lock, the indexer setter and Remove take the write
 * lock, and every lock is released in a finally block even when the dictionary throws.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zenrora.CrossSolution.Misc
{
    public class SynchronizedMap<KeyType, ValueType>
    {
        private readonly ReaderWriterLockSlim _lock = new();
        private readonly Dictionary<KeyType, ValueType> _map = [];

        public ValueType this[KeyType key]
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    // A missing key throws KeyNotFoundException, as Dictionary does; TryGetValue
                    // avoids that.
                    return _map[key];
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }

            set
            {
                _lock.EnterWriteLock();
                try
                {
                    // Adds the key or overwrites its existing value.
                    _map[key] = value;
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        public bool Remove(KeyType key)
        {
            _lock.EnterWriteLock();
            try
            {
                return _map.Remove(key);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool TryGetValue(KeyType key, [MaybeNullWhen(false)] out ValueType value)
        {
            _lock.EnterReadLock();
            try
            {
                return _map.TryGetValue(key, out value);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }
    }
}
