/*
 * Wraps a native key-value storage interface taken from a library instance and lets callers store,
 * read and delete single keys and clear a domain. acquire must succeed first; until then, and
 * after release, each operation logs an error and returns false or null. All members lock on one
 * object, so release cannot drop the interface while an operation is using it. Reads go through
 * NativeBufferHelper.getStringValue, which asks the native side for the size and then fills a
 * buffer. Writes, deletes and clears report only whether the native call threw.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ConfigManagerApi.Constants;
using ConfigManagerApi.Helpers;
using ConfigManagerApi.Interfaces.Library;
using ConfigManagerApi.Internal.Constants;
using NLog;
using tornevio.com;

namespace ConfigManagerApi.KeyValue
{
    [SupportedOSPlatform("windows")]
    public class KeyValueManager : IKeyValueManager
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Null until acquire succeeds and again after release; each operation checks it under the
        /// lock.
        /// </summary>
        private ICMKeyValueStorage? _keyValueStorage;
        private readonly object _lockObject = new();

        public KeyValueManager(ILogger? logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Idempotent: with the interface already held it returns true at once and ignores the
        /// given instance. On failure the field stays null, the status name or exception message is
        /// logged, and false is returned.
        /// </summary>
        internal bool acquire(ICMLibrary cmLibraryInstance)
        {
            lock (_lockObject)
            {
                if (_keyValueStorage != null) return true;
                try
                {
                    _keyValueStorage = Helper.QueryInterface<ICMKeyValueStorage>(cmLibraryInstance);
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, "Failed to retrieve key-value storage interface. Status: " + CMResults.ToString(ex.HResult));
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "Failed to retrieve key-value storage interface. Exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Repeated calls do nothing once the field is null; acquire can afterwards obtain the
        /// interface again.
        /// </summary>
        internal void release()
        {
            lock (_lockObject)
            {
                if (_keyValueStorage != null)
                {
                    // Drops the runtime callable wrapper's reference immediately, then clears the
                    // field so later operations report the interface as unavailable.
                    Marshal.ReleaseComObject(_keyValueStorage);
                    _keyValueStorage = null;
                }
            }
        }

        /// <summary>
        /// Returns true only when the native call returns without throwing. COM failures are logged
        /// with their CMResults name, other exceptions with their message. The key and domain
        /// appear in every log line, but the value never does.
        /// </summary>
        public bool setValue(CMKeyValueDomain domain, string key, string value)
        {
            lock (_lockObject)
            {
                if (_keyValueStorage == null)
                {
                    _logger?.Error("SetValue: key-value storage interface is not available");
                    return false;
                }

                try
                {
                    _keyValueStorage.setValue(domain, key, value);
                    _logger?.Info($"SetValue: stored key '{key}' in domain {domain}.");
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, $"SetValue: failed for key '{key}' in domain {domain}. Status: {CMResults.ToString(ex.HResult)}");
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, $"SetValue: failed for key '{key}' in domain {domain}, exception: {ex.Message}");
                    return false;
                }
            }
        }

        public string? getValue(CMKeyValueDomain domain, string key)
        {
            lock (_lockObject)
            {
                if (_keyValueStorage == null)
                {
                    _logger?.Error("GetValue: key-value storage interface is not available");
                    return null;
                }

                // The lambda captures this local, so both native calls made by the helper use the
                // instance checked above rather than rereading the field.
                ICMKeyValueStorage storage = _keyValueStorage;
                // The result is null when the native side reports no data or fails, an empty
                // string when it reports a size of zero, and otherwise the UTF-16 text written
                // into the buffer.
                return NativeBufferHelper.getStringValue(
                    _logger,
                    $"GetValue: key '{key}' in domain {domain}",
                    (IntPtr buffer, ref ulong bufferSize) => storage.getValue(domain, key, buffer, ref bufferSize));
            }
        }

        /// <summary>
        /// Same result rule as setValue: true only if the native delete returned without throwing,
        /// with the key and domain logged either way.
        /// </summary>
        public bool deleteValue(CMKeyValueDomain domain, string key)
        {
            lock (_lockObject)
            {
                if (_keyValueStorage == null)
                {
                    _logger?.Error("DeleteValue: key-value storage interface is not available");
                    return false;
                }

                try
                {
                    _keyValueStorage.deleteValue(domain, key);
                    _logger?.Info($"DeleteValue: deleted key '{key}' in domain {domain}.");
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, $"DeleteValue: failed for key '{key}' in domain {domain}. Status: {CMResults.ToString(ex.HResult)}");
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, $"DeleteValue: failed for key '{key}' in domain {domain}, exception: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Passes the domain to the native clear call; true only if that call returned without
        /// throwing.
        /// </summary>
        public bool clearDomain(CMKeyValueDomain domain)
        {
            lock (_lockObject)
            {
                if (_keyValueStorage == null)
                {
                    _logger?.Error("ClearDomain: key-value storage interface is not available");
                    return false;
                }

                try
                {
                    _keyValueStorage.clearDomain(domain);
                    _logger?.Info($"ClearDomain: cleared domain {domain}.");
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, $"ClearDomain: failed for domain {domain}. Status: {CMResults.ToString(ex.HResult)}");
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, $"ClearDomain: failed for domain {domain}, exception: {ex.Message}");
                    return false;
                }
            }
        }
    }
}
