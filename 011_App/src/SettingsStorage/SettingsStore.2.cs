using DorlaTor.Core.Storage;
using System;
using System.Collections.Concurrent;

namespace SettingsStorage;

/// <summary>
/// Local storage wrapper for user settings by SID.
/// </summary>
/// <remarks>
/// There's no any location logic in settings manager, or settings providers.
/// The purpose of this class is to create a correct storage by SID, and share it between method calls.
/// </remarks> 
class SettingsStore
{
    /// <summary>
    /// Each settings type maps to one storage, kept as object and cast back in GetStorage.
    /// </summary>
    private readonly ConcurrentDictionary<Type, object> _cache = new();
    public string Sid { get; }
    public SettingsStore(string sid)
    {
        // The SID is fixed for this instance, so every cached storage belongs to one user.
        Sid = sid;
    }
    /// <summary>
    /// Loads a settings from the default storage.
    /// </summary>
    /// <typeparam name="T">The <see langword="class"/> type of settings to load.</typeparam>
    /// <returns>An stored or provided settings instance.</returns>
    public T Load2<T>() where T : new()
    {
        // Each call goes through the cached storage, so Load2 and Save2 for the same T share one
        // instance.
        var storage = GetStorage<T>();
        var settings = storage.Load();
        return settings;
    }
    public void Save2<T>(T settings) where T : new()
    {
        var storage = GetStorage<T>();
        storage.Save(settings);
    }
    public IStorage<T> GetStorage<T>() where T : new()
    {
        // Under concurrent first calls, GetOrAdd may run the factory more than once, but only one
        // result is stored and returned.
        var storage = _cache.GetOrAdd(typeof(T), _ => FileStorage<T>.ForSid(Sid));
        return (IStorage<T>)storage;
    }
}
