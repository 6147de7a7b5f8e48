/*
 * Caches China detection results for 30 days, one per detection type, with case-insensitive keys,
 * in memory and mirrored as one JSON object in the configuration manager. Every public method
 * takes the same lock. Lookups and stores first load the persisted object once, so memory is
 * filled before any read or write. Each store drops expired entries and then rewrites the whole
 * persisted object. Clearing writes an empty object first and resets memory only if that write
 * succeeds.
 */
using System.Collections.Generic;
using ChinaDetectionContracts;
using ConfigManagerApi.Constants;
using DetectionCacheResults;
using EndpointDetection;
using Newtonsoft.Json;
using DorlaTor.Core.Configuration;
using ILogger = NLog.ILogger;
using NLogLogManager = NLog.LogManager;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;

namespace ChinaDetectionCache;

/// <summary>
/// Thread-safe adapter that backs IChinaDetectionCache using the
/// ConfigurationManager as persistence.
///
/// The in-memory dictionary is the AUTHORITATIVE store for the live process. The
/// ConfigurationManager is a secondary sink used only for cross-process / cross-restart
/// durability. The first read warm-loads from the CM; on any CM read failure the cache
/// starts empty instead of failing.
/// </summary>
public sealed class ChinaDetectionCacheService : IChinaDetectionCache
{
    private static readonly ILogger Log = NLogLogManager.GetCurrentClassLogger();
    /// <summary>
    /// An entry older than this reads as a miss and is dropped at the next store. For example, one
    /// stamped 31 days ago misses, while one exactly 30 days old still hits, because the lookup and
    /// the pruning both compare strictly.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromDays(30);

    private readonly ConfigurationManager _configurationManager;
    private readonly object _gate = new();
    private Dictionary<string, CacheEntry> _memory;
    /// <summary>
    /// Stays false until the first lookup or store loads the persisted object; ClearCache sets it
    /// to true so that no later call reloads.
    /// </summary>
    private bool _warmLoaded;

    public ChinaDetectionCacheService(ConfigurationManager configurationManager)
    {
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        _memory = NewDictionary();
        _warmLoaded = false;
    }

    public CacheLookup GetCachedResult(string detectionType)
    {
        // Null or empty types return before reaching the dictionary, which cannot take a null key.
        if (string.IsNullOrEmpty(detectionType))
        {
            return CacheLookup.Miss();
        }

        lock (_gate)
        {
            EnsureWarmLoaded();
            if (!_memory.TryGetValue(detectionType, out var entry))
            {
                return CacheLookup.Miss();
            }

            var age = DateTime.UtcNow - entry.Timestamp;
            if (age > Ttl)
            {
                return CacheLookup.Miss();
            }

            return CacheLookup.Hit(entry.ToResult());
        }
    }

    public void StoreResult(string detectionType, EndpointDetectionResult result)
    {
        if (string.IsNullOrEmpty(detectionType) || result == null)
        {
            return;
        }
        // Only results whose IsChina() is true are cached, and any other outcome leaves an
        // existing entry for that type untouched.
        if (!result.IsChina())
        {
            return;
        }

        lock (_gate)
        {
            EnsureWarmLoaded();
            _memory[detectionType] = CacheEntry.FromResult(result, DateTime.UtcNow);
            // Persisting inside the lock keeps the written JSON in step with memory. A persistence
            // failure is only logged, so the new in-memory entry still serves later hits.
            PersistReplace();
        }
    }

    public void ClearCache()
    {
        lock (_gate)
        {
            try
            {
                // The persisted copy is cleared before memory, so if this write throws, memory
                // keeps its entries.
                _configurationManager.UpdateConfiguration(CMConfigurationSource.ChinaDetectionCache, "{}");
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to clear China detection cache in ConfigurationManager; in-memory state preserved");
                return;
            }

            _memory = NewDictionary();
            _warmLoaded = true;
        }
    }

    private void EnsureWarmLoaded()
    {
        if (_warmLoaded)
        {
            return;
        }

        _memory = WarmLoadInternal();
        _warmLoaded = true;
    }

    private Dictionary<string, CacheEntry> WarmLoadInternal()
    {
        try
        {
            var raw = _configurationManager.GetConfiguration(CMConfigurationSource.ChinaDetectionCache);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return NewDictionary();
            }

            var dict = JsonConvert.DeserializeObject<Dictionary<string, CacheEntry>>(raw);
            // A stored JSON literal null deserialises to null and is treated as an empty cache.
            if (dict == null)
            {
                return NewDictionary();
            }

            // Re-key with the correct comparer (JSON object deserialisation produces an
            // ordinal-comparer dict; we want OrdinalIgnoreCase for case-insensitive lookup).
            return new Dictionary<string, CacheEntry>(dict, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // On malformed JSON or a read error the cache starts empty, and the next store
            // overwrites the persisted object with only what is then in memory.
            Log.Warn(ex, "Failed to load China detection cache from ConfigurationManager; starting empty");
            return NewDictionary();
        }
    }

    private void PersistReplace()
    {
        try
        {
            // Pruning removes entries from _memory itself, so expired entries leave memory as well
            // as the persisted copy.
            PruneExpiredEntries();
            var json = JsonConvert.SerializeObject(_memory, Formatting.None);

            _configurationManager.UpdateConfiguration(CMConfigurationSource.ChinaDetectionCache, json);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Failed to persist China detection cache to ConfigurationManager");
        }
    }

    /// <summary>
    /// Remove entries older than TTL before serializing.
    /// </summary>
    private void PruneExpiredEntries()
    {
        var now = DateTime.UtcNow;
        var cutoff = now - Ttl;

        // Keys are collected first and removed afterwards, because removing from a Dictionary
        // while enumerating it throws; the list is allocated only when something has expired.
        List<string> expired = null;
        foreach (var kvp in _memory)
        {
            if (kvp.Value.Timestamp < cutoff)
            {
                expired ??= new List<string>();
                expired.Add(kvp.Key);
            }
        }

        if (expired == null)
        {
            return;
        }

        foreach (var key in expired)
        {
            _memory.Remove(key);
        }
    }

    private static Dictionary<string, CacheEntry> NewDictionary()
    {
        // OrdinalIgnoreCase makes "Foo" and "FOO" share one entry.
        return new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
    }
}
