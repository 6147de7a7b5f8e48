/*
 * Hands out one file-backed storage per payload type, all tied to the sid given at construction.
 * Storages are created on first use and cached in a concurrent dictionary, so Load2 and Save2 for
 * a type share one instance.
 */
using DorlaTor.Core.Storage;
using System;
using System.Collections.Concurrent;

namespace Storage
{
    public class StorageProvider
    {
        private readonly ConcurrentDictionary<Type, object> _typedStorages = new ConcurrentDictionary<Type, object>();
        private readonly string _sid;

        public string StorageSid() => _sid;

        public StorageProvider(string sid)
            => _sid = sid;

        public T Load2<T>()
            where T : new()
            => GetStorage<T>().Load();

        public void Save2<T>(T payload)
            where T : new()
            => GetStorage<T>().Save(payload);

        public IStorage<T> GetStorage<T>()
            where T : new()
            => (IStorage<T>)_typedStorages.GetOrAdd(typeof(T), t => FileStorage<T>.ForSid(StorageSid()));
    }
}
