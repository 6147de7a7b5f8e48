/*
 * Wraps a native identity interface taken from a library instance. It exposes setters and getters
 * for environment, tenant id and user id, plus getters for the recent environment, tenant id and
 * SID. acquire must succeed before any other call does work; until then, and after release,
 * setters return false and getters return null after logging an error. Every member takes the same
 * lock, so release cannot drop the interface while a set or get is still using it. Getters hand
 * the interface's method to NativeBufferHelper.getStringValue, which does the size-then-fill
 * buffer calls and turns failures into null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ConfigManagerApi.Helpers;
using ConfigManagerApi.Interfaces.Library;
using ConfigManagerApi.Internal.Constants;
using NLog;
using tornevio.com;

namespace ConfigManagerApi.Identity
{
    [SupportedOSPlatform("windows")]
    public class IdentityManager : IIdentityManager
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Null until acquire succeeds and again after release; every public method checks it under
        /// the lock before touching it.
        /// </summary>
        private ICMIdentity? _identity;
        /// <summary>
        /// Guards _identity for all members, and in the getters it is held across both native calls
        /// of the buffer read, so the interface cannot be released between them.
        /// </summary>
        private readonly object _lockObject = new();

        public IdentityManager(ILogger? logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Idempotent: if the interface is already held it returns true at once without querying,
        /// so a different cmLibraryInstance passed later is ignored. On any failure _identity stays
        /// null, the error is logged with the mapped status name, and the method returns false.
        /// </summary>
        internal bool acquire(ICMLibrary cmLibraryInstance)
        {
            lock (_lockObject)
            {
                if (_identity != null) return true;
                try
                {
                    _identity = Helper.QueryInterface<ICMIdentity>(cmLibraryInstance);
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, "Failed to retrieve identity interface. Status: " + CMResults.ToString(ex.HResult));
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "Failed to retrieve identity interface. Exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Repeated calls do nothing once _identity is null; acquire can afterwards obtain a fresh
        /// interface.
        /// </summary>
        internal void release()
        {
            lock (_lockObject)
            {
                if (_identity != null)
                {
                    // Releases the runtime callable wrapper's reference immediately instead of
                    // leaving the native object alive until garbage collection, then clears the
                    // field so later calls see the interface as unavailable.
                    Marshal.ReleaseComObject(_identity);
                    _identity = null;
                }
            }
        }

        /// <summary>
        /// A null environment is passed straight to the native call and logged as a clear rather
        /// than a set. The return value only reports whether the native call threw; COM failures
        /// are logged by their CMResults name, other exceptions by their message.
        /// </summary>
        public bool setEnvironment(string environment)
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("SetEnvironment: identity interface is not available");
                    return false;
                }

                try
                {
                    _identity.setEnvironment(environment);
                    _logger?.Info($"Successfully {(environment == null ? "cleared" : "set")} environment.");
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, "SetEnvironment: failed. Status: " + CMResults.ToString(ex.HResult));
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "SetEnvironment: failed, exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Same pattern as setEnvironment: null is logged as clearing, and false is returned when
        /// the interface is missing or the native call throws.
        /// </summary>
        public bool setTenantId(string tenantId)
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("SetTenantId: identity interface is not available");
                    return false;
                }

                try
                {
                    _identity.setTenantId(tenantId);
                    _logger?.Info($"Successfully {(tenantId == null ? "cleared" : "set")} tenant id.");
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, "SetTenantId: failed. Status: " + CMResults.ToString(ex.HResult));
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "SetTenantId: failed, exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Same pattern as setEnvironment, applied to the user id.
        /// </summary>
        public bool setUserId(string userId)
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("SetUserId: identity interface is not available");
                    return false;
                }

                try
                {
                    _identity.setUserId(userId);
                    _logger?.Info($"Successfully {(userId == null ? "cleared" : "set")} user id.");
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, "SetUserId: failed. Status: " + CMResults.ToString(ex.HResult));
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "SetUserId: failed, exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns null when the interface is missing, when the native side reports no data, or on
        /// any failure, and an empty string when the reported size is zero.
        /// </summary>
        public string? getEnvironment()
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("GetEnvironment: identity interface is not available");
                    return null;
                }

                // The method group binds to the current _identity. The helper calls it first with
                // a zero pointer to learn the size and then with an allocated buffer, both while
                // this lock is held.
                return NativeBufferHelper.getStringValue(_logger, "GetEnvironment", _identity.getEnvironment);
            }
        }

        public string? getTenantId()
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("GetTenantId: identity interface is not available");
                    return null;
                }

                return NativeBufferHelper.getStringValue(_logger, "GetTenantId", _identity.getTenantId);
            }
        }
        
        public string? getUserId()
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("GetUserId: identity interface is not available");
                    return null;
                }

                return NativeBufferHelper.getStringValue(_logger, "GetUserId", _identity.getUserId);
            }
        }

        /// <summary>
        /// The three recent-value getters follow the same path as getEnvironment, each labelling
        /// its log lines with its own operation name.
        /// </summary>
        public string? getRecentEnvironment()
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("GetRecentEnvironment: identity interface is not available");
                    return null;
                }

                return NativeBufferHelper.getStringValue(_logger, "GetRecentEnvironment", _identity.getRecentEnvironment);
            }
        }

        public string? getRecentTenantId()
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("GetRecentTenantId: identity interface is not available");
                    return null;
                }

                return NativeBufferHelper.getStringValue(_logger, "GetRecentTenantId", _identity.getRecentTenantId);
            }
        }

        public string? getRecentSid()
        {
            lock (_lockObject)
            {
                if (_identity == null)
                {
                    _logger?.Error("GetRecentSid: identity interface is not available");
                    return null;
                }

                return NativeBufferHelper.getStringValue(_logger, "GetRecentSid", _identity.getRecentSid);
            }
        }
    }
}
