using DorlaTor.Core.Storage;

namespace Storage
{
    // In-memory, session-only implementation of IStorage<T>: Save keeps the item
    // here and Load returns it. Nothing is written to disk.
    public class InMemoryStorage<T> : IStorage<T>
    {
        /// <summary>
        /// Holds only the most recent saved item. Load returns default until Save has been called.
        /// </summary>
        private T? _profile;

        public void Save(T item) => _profile = item;

        public T? Load() => _profile;
    }
}
