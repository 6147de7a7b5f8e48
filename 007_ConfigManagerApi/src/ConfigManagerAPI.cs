using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using NLog;
using tornevio.com;
using tornevio.library_loader;

using ConfigManagerApi.Constants;
using ConfigManagerApi.Consumer;
using ConfigManagerApi.Identity;
using ConfigManagerApi.Interfaces.Library;
using ConfigManagerApi.Interfaces.Subscription;
using ConfigManagerApi.Interop;
using ConfigManagerApi.Internal.Constants;
using ConfigManagerApi.Model;
using ConfigManagerApi.KeyValue;
using ConfigManagerApi.Subscription;

namespace ConfigManagerApi
{
    /// <summary>
    /// Managed wrapper around the native Configuration Manager library.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Thread safety:</b> All public methods are thread-safe and protected by a lock.
    /// Callbacks invoked from the native library should implement their own synchronization
    /// if needed, as they may be invoked from native threads.
    /// </para>
    /// <para>
    /// <b>Process unsupported:</b> Loading and using multiple configuration manager API instances
    /// in the same process is unsupported. Callers must ensure a single instance per process.
    /// </para>
    /// </remarks>
    [SupportedOSPlatform("windows")]
    public class ConfigManagerAPI : IConfigManagerAPI
    {
        /// <summary>
        /// Guards every read and write of the library, loader and interface fields below. The
        /// configuration and subscription calls also hold it around each native call, so an
        /// interface cannot be released while a call is using it.
        /// </summary>
        private readonly object _lockObject = new object();

        private readonly ILogger? _logger;
        private readonly string _libraryFileName;
        /// <summary>
        /// Handed to the loader before the native file is loaded. When null, the file is loaded
        /// without any check.
        /// </summary>
        private readonly Func<string, bool>? _libraryVerificationCallback;
        private readonly Action<CMEvent, string>? _onEventCallback;

        // Native function delegates
        private NativeMethods.cm_initializeLibrary? _initializeLibraryFunction;
        /// <summary>
        /// Invoked by unload only while a library instance is still held, and only after every COM
        /// reference has been released.
        /// </summary>
        private NativeMethods.cm_finalizeLibrary? _finalizeLibraryFunction;

        // Library loader instance
        private LibraryLoader? _libraryLoader;

        // COM objects
        private ICMLibrary? _cmLibraryInstance;
        /// <summary>
        /// Non-null only between a successful initialize (or refresh) and the next release. The
        /// configuration methods test this field to tell whether the API is usable.
        /// </summary>
        private ICMConfigurationData? _configurationData;
        /// <summary>
        /// Acquired in load rather than in initialize, so subscribe and unsubscribe work after load
        /// even before initialize has been called.
        /// </summary>
        private ICMConfigurationSubscription? _configurationSubscription;

        // Consumer implementation
        private readonly CMConsumer _cmConsumer;

        // Managers
        private readonly IdentityManager _identityManager;
        /// <summary>
        /// The identity and key-value managers are built once here but hold no library interface
        /// until acquire. They must be released before the library instance is finally released.
        /// </summary>
        private readonly KeyValueManager _keyValueManager;

        // State flags
        private bool _initialized = false;

        /// <summary>
        /// Gets the identity manager instance.
        /// </summary>
        public IIdentityManager identity => _identityManager;

        /// <summary>
        /// Gets the key-value storage manager instance (offline secure storage).
        /// </summary>
        public IKeyValueManager keyValueStorage => _keyValueManager;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigManagerAPI"/> class.
        /// </summary>
        /// <param name="consumerName">Consumer identifier string provided to the library via <see cref="ICMConsumer.getName"/>. Cannot be null or empty.</param>
        /// <param name="libraryFileName">Full path to the native configuration manager library file. Cannot be null or empty.</param>
        /// <param name="libraryVerificationCallback">Optional callback invoked before loading the library for signature/integrity verification. Return true to allow loading.</param>
        /// <param name="logger">Optional NLog logger for diagnostic output. If null, logging is disabled.</param>
        /// <param name="onEventCallback">Optional callback invoked when library events occur. If null, events are silently ignored.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="consumerName"/> or <paramref name="libraryFileName"/> is null or empty.</exception>
        public ConfigManagerAPI(string consumerName, string libraryFileName, Func<string, bool>? libraryVerificationCallback = null, ILogger? logger = null, Action<CMEvent, string>? onEventCallback = null)
        {
            // Null and empty are both rejected with ArgumentNullException, matching the documented
            // contract.
            if (string.IsNullOrEmpty(consumerName))
                throw new ArgumentNullException(nameof(consumerName));
            if (string.IsNullOrEmpty(libraryFileName))
                throw new ArgumentNullException(nameof(libraryFileName));

            // Only the path is stored here. Nothing is loaded or verified until load is called.
            _libraryFileName = libraryFileName;
            _libraryVerificationCallback = libraryVerificationCallback;
            _logger = logger;
            _onEventCallback = onEventCallback;

            // Create consumer implementation with callbacks
            _cmConsumer = new CMConsumer(consumerName);
            
            // Create managers (they operate independently without callbacks)
            // Library instance will be acquired later during initialize()
            _identityManager = new IdentityManager(logger);
            // Both managers stay idle until initialize passes them the library instance.
            _keyValueManager = new KeyValueManager(logger);
        }
        
        /// <summary>
        /// The finalizer only has an effect after a successful initialize. unInitialize returns
        /// early when the API is not initialized, so a loaded but never initialized library is not
        /// unloaded here.
        /// </summary>
        ~ConfigManagerAPI()
        {
            // This runs on the finalizer thread and takes the same lock, so a thread still holding
            // the lock would block finalization.
            unInitialize();
        }

        #region Internal Utility Methods

        /// <summary>
        /// Internal handler for debug log messages from the library via the consumer callback.
        /// </summary>
        private void internalLogDebugMessage(DebugLogSeverity severity, string message)
        {
            // Debug levels that none of the cases handle are logged at Info, with the severity
            // prefixed so the original level is still visible.
            switch(severity)
            {
                case DebugLogSeverity.Error: _logger?.Error(message); break;
                case DebugLogSeverity.Info: _logger?.Info(message); break;
                case DebugLogSeverity.Warning: _logger?.Warn(message); break;
                case DebugLogSeverity.Trace: _logger?.Trace(message); break;
                default: _logger?.Info($"[{severity}] {message}"); break;
            }
        }
        
        /// <summary>
        /// Internal handler for library events from the library via the consumer callback.
        /// </summary>
        private void internalHandleEvent(CMEvent cmEvent, string eventData)
        {
            // May run on a native library thread. The caller's callback must handle its own
            // synchronization.
            _onEventCallback?.Invoke(cmEvent, eventData);
        }


        #endregion

        #region Library Management

        /// <summary>
        /// Loads the configuration manager native library and initializes the consumer interface.
        /// </summary>
        /// <remarks>
        /// <para>A verification callback is invoked before the library is physically loaded from disk.
        /// The <c>libraryVerificationCallback</c> established during construction is used for
        /// verification. Return false from the callback to abort loading. If the callback
        /// is not specified, all libraries are loaded without verification.</para>
        /// <para><b>Thread safety:</b> Protected by internal lock. Safe to call multiple times (idempotent).</para>
        /// <para><b>Process unsupported:</b> Unsupported in process. Calling this multiple times within the same process will cause undefined behavior. Callers must ensure this method
        /// is not called multiple times in order to avoid instability within the calling application.</para>
        /// </remarks>
        /// <returns>True if the library was successfully loaded and initialized; false otherwise.</returns>
        public bool load()
        {
            // Taking the lock makes concurrent load calls serialize. The second caller sees the
            // existing loader and returns false.
            lock (_lockObject)
            {
                // A non-null loader means the library is already loaded. A repeat call returns
                // false and does not reload.
                if (_libraryLoader != null)
                {
                    _logger?.Warn($"Configuration Manager library already loaded from: {_libraryFileName}");
                    return false;
                }
                
                // The finally block reads this flag. Every early return before success is set to
                // true falls through to unload, which rolls back a partial load.
                bool success = false;
                
                try
                {
                    // Create library loader with validation callback
                    // Validation callback is invoked BEFORE the library is actually loaded from disk
                    _libraryLoader = new LibraryLoader(_libraryFileName, _libraryVerificationCallback, _logger);
                    
                    // Load function from native library
                    _initializeLibraryFunction = _libraryLoader.LoadFunction<NativeMethods.cm_initializeLibrary>("cm_initializeLibrary");
                    // Both entry points are resolved before any native call. If the finalize
                    // export is missing, load fails before cm_initializeLibrary is ever called.
                    _finalizeLibraryFunction = _libraryLoader.LoadFunction<NativeMethods.cm_finalizeLibrary>("cm_finalizeLibrary");
                    
                    _logger?.Info($"Configuration Manager library was loaded successfully from {_libraryFileName}");
                    
                    // Subscribe to consumer callback
                    _cmConsumer.OnDebugLogMessage += internalLogDebugMessage;
                    // The handlers are attached before cm_initializeLibrary, so log messages and
                    // events raised during native initialization are already forwarded.
                    _cmConsumer.OnEvent += internalHandleEvent;

                    // cm_initializeLibrary - initializes library and QIs for ICMLibrary
                    int initLibStatus = _initializeLibraryFunction(_cmConsumer, ref _cmLibraryInstance);
                    // Any non-zero status counts as failure. The finally block then unloads the
                    // loader and detaches the consumer handlers.
                    if (initLibStatus != 0)
                    {
                        _logger?.Error($"cm_initializeLibrary failed. Status: {CMResults.ToString(initLibStatus)}");
                        return false;
                    }

                    // Retrieve configuration subscription interface upfront
                    if (!getConfigurationSubscriptionInterface())
                        return false; // Return false instead of throwing
                        
                    // This must be set before the return below, or the finally block would unload
                    // a library that loaded correctly.
                    success = true;
                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions from the verification callback, the loader or the function
                    // lookups all end up here and lead to the same unload in finally.
                    _logger?.Error(ex, $"Failed to load library from {_libraryFileName}. Exception: {ex.Message}");
                    success = false;
                    return false;
                }
                finally
                {
                    // If anything failed after successful load, unload the library
                    if (!success)
                    {
                        // unload takes _lockObject again. C# Monitor locks are re-entrant, so this
                        // call does not deadlock.
                        unload();
                    }
                }
            }
        }

        /// <summary>
        /// Unloads the configuration manager native library and releases the consumer interface.
        /// </summary>
        private bool unload()
        {
            // Called from load's finally and from unInitialize, both already holding this lock.
            // The lock is re-entrant, so this is allowed.
            lock (_lockObject)
            {
                // A null loader means nothing was loaded. This also covers a second call after a
                // successful unload.
                if (_libraryLoader == null)
                {
                    _logger?.Warn("Configuration Manager library is not loaded. Cannot unload.");
                    return false;
                }
                
                _logger?.Info($"Unloading library for {_libraryFileName}");
                
                try
                {
                    // Release COM references before the library is unloaded.
                    // This prevents DLL unload issues when COM wrappers are released after the DLL is freed.
                    if (_configurationData != null)
                    {
                        // Interfaces obtained from the library instance are released before the
                        // instance itself. The instance is released before cm_finalizeLibrary, and
                        // the loader is disposed last.
                        Marshal.ReleaseComObject(_configurationData);
                        _configurationData = null;
                    }
                    if (_configurationSubscription != null)
                    {
                        Marshal.ReleaseComObject(_configurationSubscription);
                        _configurationSubscription = null;
                    }

                    // Release library-dependent managers
                    _identityManager.release();
                    // The managers hold interfaces obtained from the library instance, so they are
                    // released before FinalReleaseComObject drops the instance.
                    _keyValueManager.release();

                    if (_cmLibraryInstance != null)
                    {
                        // FinalReleaseComObject sets the wrapper's reference count to zero in one
                        // step. No managed reference keeps the native object alive into
                        // cm_finalizeLibrary.
                        Marshal.FinalReleaseComObject(_cmLibraryInstance);
                        _cmLibraryInstance = null;

                        // Call cm_finalizeLibrary after releasing all references
                        _finalizeLibraryFunction?.Invoke();
                    }

                    // Unsubscribe from consumer callback
                    _cmConsumer.OnDebugLogMessage -= internalLogDebugMessage;
                    // Detaching the handlers lets a later load attach them again without
                    // forwarding each message twice.
                    _cmConsumer.OnEvent -= internalHandleEvent;
                    
                    // Delegates will be garbage collected
                    _initializeLibraryFunction = null;
                    _finalizeLibraryFunction = null;
                    
                    // Disposing the loader comes after the finalize call, because the finalize
                    // delegate points into the loaded module.
                    _libraryLoader.Dispose();
                    _libraryLoader = null;
                    
                    _logger?.Info("Configuration Manager library unloaded successfully");
                    return true;
                }
                catch (Exception ex)
                {
                    // If an exception is thrown partway through, the fields released after that
                    // point keep their values. _libraryLoader stays non-null, so load keeps
                    // reporting the library as already loaded.
                    _logger?.Error(ex, $"Failed to unload Configuration Manager library. Exception: {ex.Message}");
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Retrieves the ICMConfigurationData interface from the CMLibrary instance.
        /// </summary>
        private bool getConfigurationDataInterface()
        {
            if (_cmLibraryInstance == null)
            {
                _logger?.Error("Configuration Manager library instance is null");
                return false;
            }

            try
            {
                // Replaces any reference already held without releasing it. Callers release
                // _configurationData before calling this again.
                _configurationData = Helper.QueryInterface<ICMConfigurationData>(_cmLibraryInstance);
                return true;
            }
            catch (COMException ex)
            {
                // For COMException the HResult is translated through CMResults so native status
                // codes appear by name in the log.
                _logger?.Error(ex, $"Failed to retrieve configuration data interface. Status: {CMResults.ToString(ex.HResult)}");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"Failed to retrieve configuration data interface. Exception: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Retrieves the ICMConfigurationSubscription interface from the CMLibrary instance.
        /// </summary>
        private bool getConfigurationSubscriptionInterface()
        {
            if (_cmLibraryInstance == null)
            {
                _logger?.Error("Configuration Manager library instance is null");
                return false;
            }

            try
            {
                // Called only from load. Failure there makes load return false and roll back
                // through unload.
                _configurationSubscription = Helper.QueryInterface<ICMConfigurationSubscription>(_cmLibraryInstance);
                return true;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"Failed to retrieve configuration subscription interface. Status: {CMResults.ToString(ex.HResult)}");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"Failed to retrieve configuration subscription interface. Exception: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Initializes the named configuration manager library with device information.
        /// </summary>
        /// <param name="deviceId">The device name.</param>
        /// <param name="sid">The device SID.</param>
        /// <param name="workingDirectoryPath">Working directory path.</param>
        /// <returns>True if initialization succeeded; false otherwise.</returns>
        private bool internalInitialize(string deviceId, string sid, string workingDirectoryPath)
        {
            // The arguments are checked here before any native call. Null or empty values return
            // false and never reach initialize.
            if (_cmLibraryInstance == null)
            {
                _logger?.Error("Configuration Manager library instance is null");
                return false;
            }

            if (string.IsNullOrEmpty(deviceId))
            {
                _logger?.Error("DeviceId cannot be null or empty");
                return false;
            }

            if (string.IsNullOrEmpty(sid))
            {
                _logger?.Error("Sid cannot be null or empty");
                return false;
            }

            if (string.IsNullOrEmpty(workingDirectoryPath))
            {
                _logger?.Error("WorkingDirectoryPath cannot be null or empty");
                return false;
            }

            try
            {
                // Create initialization parameters object
                var initParams = new ConfigManagerInitializeParams
                {
                    DeviceId = deviceId,
                    Sid = sid,
                    WorkDirectoryPath = workingDirectoryPath
                };

                // Produces a JSON object with the keys workDirectoryPath, deviceId and sid, as set
                // by the JsonProperty attributes on the record.
                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(initParams);

                // Call initialize on the ICMLibrary interface
                _cmLibraryInstance.initialize(jsonString);
                
                // This method does not set _initialized. Its callers set the flag only after every
                // interface has been acquired.
                _logger?.Info("Configuration Manager library initialized successfully");
                return true;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"Failed to initialize Configuration Manager library. Status: {CMResults.ToString(ex.HResult)}");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"Failed to initialize Configuration Manager library, exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Performs internal cleanup when initialize fails to avoid inconsistent state.
        /// </summary>
        private void cleanupFailedInitialize()
        {
            // Undoes internalInitialize and any interfaces already acquired. The library stays
            // loaded, so initialize can be called again without a new load.
            _initialized = false;

            // The subscription interface belongs to load and is left in place here.
            if (_configurationData != null)
            {
                Marshal.ReleaseComObject(_configurationData);
                _configurationData = null;
            }

            _identityManager.release();
            _keyValueManager.release();

            try
            {
                // Failures here are only logged, as warnings. The cleanup goes on so that it
                // cannot throw over the original failure.
                _cmLibraryInstance?.uninitialize();
            }
            catch (COMException ex)
            {
                _logger?.Warn($"Failed to uninitialize library during initialize cleanup. Status: {CMResults.ToString(ex.HResult)}");
            }
            catch (Exception ex)
            {
                _logger?.Warn($"Failed to uninitialize library during initialize cleanup, exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Initializes the named configuration manager library and acquires interfaces.
        /// </summary>
        /// <param name="deviceId">The device name.</param>
        /// <param name="sid">The device SID.</param>
        /// <param name="workingDirPath">Working directory path.</param>
        /// <remarks>
        /// <para><b>Thread safety:</b> Protected by internal lock. Safe to call multiple times (idempotent).</para>
        /// <para><b>Process unsupported:</b> Unsupported in process. Calling this multiple times within the same process will cause undefined behavior. Callers must ensure this method
        /// is not called multiple times in order to avoid instability within the calling application.</para>
        /// <para><b>Note:</b> This method initializes the native library and acquires interfaces for:
        /// ConfigurationData, Identity, and KeyValue. The ConfigurationSubscription
        /// interface is retrieved during load().</para>
        /// </remarks>
        /// <returns>True if the library was successfully initialized; false otherwise.</returns>
        public bool initialize(string deviceId, string sid, string workingDirPath)
        {
            // The lock serializes initialize with load, unload, refresh and unInitialize.
            lock (_lockObject)
            {
                // A repeat call after success is refused with false and has no other effect.
                if (_initialized)
                {
                    _logger?.Error($"Configuration Manager API is already initialized.");
                    return false;
                }

                try
                {
                    // Covers a call made before load, or after load failed.
                    if (_cmLibraryInstance == null)
                    {
                        _logger?.Error("Configuration Manager library instance is null");
                        return false;
                    }

                    // Initialize the native library with device data
                    if (!internalInitialize(deviceId, sid, workingDirPath))
                        return false;

                    // Get interfaces
                    if (!getConfigurationDataInterface())
                    {
                        // Each acquisition failure rolls back the interfaces already taken and
                        // uninitializes the native library, leaving the API loaded but not
                        // initialized.
                        cleanupFailedInitialize();
                        return false;
                    }

                    if (!_identityManager.acquire(_cmLibraryInstance))
                    {
                        cleanupFailedInitialize();
                        return false;
                    }

                    if (!_keyValueManager.acquire(_cmLibraryInstance))
                    {
                        cleanupFailedInitialize();
                        return false;
                    }

                    // Set only after every interface is held, so the other methods never see the
                    // API as initialized while it is only half set up.
                    _initialized = true;
                    return true;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, $"Exception occurred during initialization. Exception: {ex.Message}");

                    // Also reached when internalInitialize throws. cleanupFailedInitialize copes
                    // with any interface that is still null.
                    cleanupFailedInitialize();
                    return false;
                }
            }
        }

        /// <summary>
        /// Uninitializes the configuration manager library and releases interfaces.
        /// </summary>
        /// <remarks>
        /// <para><b>Thread safety:</b> Protected by internal lock.</para>
        /// <para><b>Process unsupported:</b> Unsupported in process.</para>
        /// </remarks>
        /// <returns>True if uninitialization was successful; false otherwise.</returns>
        public bool unInitialize()
        {
            // Also called from the finalizer, in which case it runs on the finalizer thread.
            lock (_lockObject)
            {
                // When not initialized, this returns false without unloading. A library that was
                // loaded but never initialized stays loaded.
                if (!_initialized)
                {
                    _logger?.Warn("Configuration Manager API is not initialized. Cannot uninitialize.");
                    return false;
                }

                // Uninitialize native library first
                if (_cmLibraryInstance != null)
                {
                    try
                    {
                        // A native failure is only logged. The unload below still goes ahead, so
                        // resources are not kept just because uninitialize failed.
                        _cmLibraryInstance.uninitialize();
                        _logger?.Info("Configuration Manager library uninitialized successfully");
                    }
                    catch (COMException ex)
                    {
                        _logger?.Error(ex, $"Failed to uninitialize Configuration Manager library. Status: {CMResults.ToString(ex.HResult)}");
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error(ex, $"Failed to uninitialize Configuration Manager library, exception: {ex.Message}");
                    }
                }
                // Cleared before unload so the API never reports itself as initialized once unload
                // has started releasing interfaces.
                _initialized = false;
                return unload();
            }
        }

        /// <summary>
        /// Refreshes the configuration manager library by releasing interfaces, uninitializing, and reinitializing with new parameters.
        /// </summary>
        /// <param name="deviceId">The new device name.</param>
        /// <param name="sid">The new device SID.</param>
        /// <param name="workingDirectoryPath">New working directory path.</param>
        /// <remarks>
        /// <para>
        /// This method re-initializes the library with new parameters without requiring unload/load.
        /// It releases all interfaces, uninitializes the library, initializes it with the new
        /// parameters, and re-acquires all interfaces.
        /// </para>
        /// <para><b>Thread safety:</b> Protected by internal lock.</para>
        /// <para><b>Process unsupported:</b> Unsupported in process.</para>
        /// </remarks>
        /// <returns>True if the library was successfully refreshed; false otherwise.</returns>
        public bool refresh(string deviceId, string sid, string workingDirectoryPath)
        {
            // The refresh runs entirely under the lock, so configuration calls that start during
            // it find _configurationData null and fail fast.
            lock (_lockObject)
            {
                if (!_initialized)
                {
                    _logger?.Error($"Configuration Manager API is not initialized. Cannot refresh.");
                    return false;
                }

                if (_cmLibraryInstance == null)
                {
                    _logger?.Error("Library instance is null during refresh");
                    return false;
                }

                // Clean up current interfaces and state
                if (_configurationData != null)
                {
                    // The data interface and both managers are released before uninitialize, so no
                    // interface from the old session survives into the new one.
                    Marshal.ReleaseComObject(_configurationData);
                    _configurationData = null;
                }

                // Release library-dependent managers
                _identityManager.release();
                _keyValueManager.release();

                // Uninitialize library
                try
                {
                    _cmLibraryInstance.uninitialize();
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, $"Failed to uninitialize library during refresh. Status: {CMResults.ToString(ex.HResult)}");
                    // After a failed uninitialize the interfaces are already released but the
                    // native state is unknown. The flag is cleared so only initialize can be used
                    // next.
                    _initialized = false;
                    return false;
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, $"Failed to uninitialize library during refresh, exception: {ex.Message}");
                    _initialized = false;
                    return false;
                }

                // Reinitialize with new parameters
                if (!internalInitialize(deviceId, sid, workingDirectoryPath))
                {
                    _logger?.Error("Failed to reinitialize library during refresh");
                    // Nothing was acquired after the reinitialize attempt, so clearing the flag is
                    // enough and no cleanupFailedInitialize call is needed.
                    _initialized = false;
                    return false;
                }

                // Re-acquire interfaces
                if (!getConfigurationDataInterface())
                {
                    _logger?.Error("Failed to acquire library interfaces during refresh");
                    // From this point native initialize has succeeded, so cleanupFailedInitialize
                    // is needed to uninitialize the native side again. It also clears
                    // _initialized.
                    cleanupFailedInitialize();
                    return false;
                }

                if (!_identityManager.acquire(_cmLibraryInstance))
                {
                    _logger?.Error("Failed to acquire library interfaces during refresh");
                    cleanupFailedInitialize();
                    return false;
                }

                if (!_keyValueManager.acquire(_cmLibraryInstance))
                {
                    _logger?.Error("Failed to acquire library interfaces during refresh");
                    cleanupFailedInitialize();
                    return false;
                }

                // _initialized is still true from before, so no flag change is needed on success.
                _logger?.Info("Configuration Manager API refreshed successfully");                
                return true;
            }
        }
        #endregion

        #region Configuration Operations

        /// <summary>
        /// Updates a configuration from the specified source with a JSON configuration string.
        /// </summary>
        /// <param name="source">Configuration source type.</param>
        /// <param name="configData">JSON configuration string.</param>
        /// <remarks>
        /// <para><b>Thread safety:</b> Protected by internal lock.</para>
        /// <para><b>Process unsupported:</b> Unsupported in process.</para>
        /// </remarks>
        /// <returns>True if the configuration was successfully updated; false otherwise.</returns>
        public bool updateConfiguration(CMConfigurationSource source, string configData)
        {
            // The reference is copied under the lock, and the native call takes the lock again
            // after checking that the reference is still the current one.
            ICMConfigurationData configDataInterface;
            lock (_lockObject)
            {
                if (_configurationData == null)
                {
                    _logger?.Error("UpdateConfiguration: configuration data interface is not available");
                    return false;
                }

                configDataInterface = _configurationData;
            }

            try
            {
                // Each source is sent to the native library as its own GUID, taken from the
                // CMConfigurations mapping.
                var configId = CMConfigurations.GetGuid(source);

                lock (_lockObject)
                {
                    if (!ReferenceEquals(configDataInterface, _configurationData))
                    {
                        _logger?.Error("UpdateConfiguration: configuration data interface is not available");
                        return false;
                    }

                    configDataInterface.updateConfiguration(ref configId, configData);
                }

                _logger?.Info($"Successfully updated {source} configuration.");
                return true;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"UpdateConfiguration: failed for source {source}. Status: {CMResults.ToString(ex.HResult)}");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"UpdateConfiguration: failed for source {source}, exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Retrieves the configuration data from the specified source.
        /// </summary>
        /// <param name="source">Configuration source type.</param>
        /// <remarks>
        /// <para><b>Thread safety:</b> Protected by internal lock.</para>
        /// <para><b>Process unsupported:</b> Unsupported in process.</para>
        /// </remarks>
        /// <returns>JSON configuration string.</returns>
        public string getConfiguration(CMConfigurationSource source)
        {
            // The reference is copied under the lock and checked again under the lock around
            // each native call, as in updateConfiguration.
            ICMConfigurationData configDataInterface;
            lock (_lockObject)
            {
                if (_configurationData == null)
                {
                    _logger?.Error("GetConfiguration: configuration data interface is not available");
                    return string.Empty;
                }

                // Capture reference under lock
                configDataInterface = _configurationData;
            }

            var configId = CMConfigurations.GetGuid(source);
            ulong requiredSize = 0;
            // bufferPtr is assigned only after the size query has succeeded. No path that returns
            // earlier reaches the FreeHGlobal in finally.
            nint bufferPtr = nint.Zero;
            
            // Query required buffer size under the lock
            try
            {
                // First pass: a null buffer asks only for the size. CM_E_BUFFER_TOO_SMALL is the
                // expected reply, and it still fills requiredSize.
                lock (_lockObject)
                {
                    if (!ReferenceEquals(configDataInterface, _configurationData))
                    {
                        _logger?.Error("GetConfiguration: configuration data interface is not available");
                        return string.Empty;
                    }

                    configDataInterface.getConfiguration(ref configId, IntPtr.Zero, ref requiredSize);
                }
            }
            catch (COMException ex)
            {
                // No data for the source is an expected outcome, so it returns an empty string and
                // is logged at Info rather than as an error.
                if (ex.HResult == CMResults.CM_E_NO_DATA)
                {
                    _logger?.Info($"GetConfiguration: no data available for source {source}");
                    return string.Empty;
                }

                // Any other HResult is a real failure. Only the buffer-too-small code goes on to
                // the allocation.
                if (ex.HResult != CMResults.CM_E_BUFFER_TOO_SMALL)
                {
                    _logger?.Error(ex, $"GetConfiguration: unexpected result when querying buffer size for source {source}. Status: {CMResults.ToString(ex.HResult)}");
                    return string.Empty;
                }
                // Otherwise HResult is CM_E_BUFFER_TOO_SMALL, continue to allocate buffer and retrieve data.
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"GetConfiguration: failed to query buffer size for source {source}, exception: {ex.Message}");
                return string.Empty;
            }

            // A zero size would give an empty read and point to an inconsistent native reply, so
            // it is rejected here.
            if (requiredSize == 0)
            {
                _logger?.Error($"GetConfiguration: buffer size is zero but result is not CM_E_NO_DATA for source {source}");
                return string.Empty;
            }

            // Allocate buffer outside lock for potentially large operation
            bufferPtr = Marshal.AllocHGlobal((int)(requiredSize + 1) * 2);
            // The buffer holds requiredSize + 1 UTF-16 code units, two bytes each. For example, a
            // size of 100 allocates 202 bytes, leaving room for a terminating character. The cast
            // to int overflows for sizes near int.MaxValue.
            try
            {
                // Now call again with an allocated buffer; ensure buffer is large enough.
                lock (_lockObject)
                {
                    if (!ReferenceEquals(configDataInterface, _configurationData))
                    {
                        _logger?.Error("GetConfiguration: configuration data interface is not available");
                        return string.Empty;
                    }

                    configDataInterface.getConfiguration(ref configId, bufferPtr, ref requiredSize);
                }

                // Marshal as a UTF-16 string
                string? result = Marshal.PtrToStringUni(bufferPtr, (int)requiredSize);

                _logger?.Info($"Successfully retrieved {source} configuration.");
                return result ?? string.Empty;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"GetConfiguration: failed to retrieve data for source {source}. Status: {CMResults.ToString(ex.HResult)}");
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"GetConfiguration: failed to retrieve data for source {source}, exception: {ex.Message}");
                return string.Empty;
            }
            finally
            {
                // Runs on every exit from the try, including the COMException paths, so the
                // unmanaged buffer is always freed.
                Marshal.FreeHGlobal(bufferPtr);
            }
        }

        #endregion

        #region Subscription Operations

        /// <summary>
        /// Subscribe to configuration changes for a given configuration source and subscription type.
        /// The provided callback is stored and will be invoked from the native component on notifications.
        /// </summary>
        /// <param name="source">Configuration source to monitor.</param>
        /// <param name="subscriptionType">Type of subscription (new or updated configurations).</param>
        /// <param name="callback">
        /// Action callback invoked when configurations are updated.
        /// The callback receives the configuration source that was subscribed and updated.
        /// </param>
        /// <remarks>
        /// <para><b>Callback Invocation:</b></para>
        /// <para>When configurations are updated in the library, the callback is invoked with all subscribed configuration sources.</para>
        /// <para><b>Thread-Safety of Callbacks:</b></para>
        /// <para>The callback is invoked from the native library's thread. If the callback accesses shared state,
        /// implement your own synchronization to avoid data races.</para>
        /// <para><b>Requirements:</b></para>
        /// <para>The library must be loaded via <see cref="load"/> before subscribing. Subscription interface
        /// is retrieved during load.</para>
        /// <para><b>Performance Notes:</b></para>
        /// <para>Callbacks occur on a native thread. To minimize impact on the library and the callback,
        /// callbacks should not do extensive work on the callback itself. Callbacks should queue the work and act on it in another thread.</para>
        /// <para><b>Thread safety:</b> Protected by internal lock.</para>
        /// <para><b>Process unsupported:</b> Unsupported in process.</para>
        /// </remarks>
        /// <returns>Subscription ID returned by the native library. Can be used to unsubscribe. Returns 0 if the subscription fails.</returns>
        public ulong subscribe(CMConfigurationSource source, CMSubscriptionType subscriptionType, Action<CMConfigurationSource, CMSubscriptionType> callback)
        {
            // Interface capture follows the same pattern as the configuration methods: the copy
            // and the native call each happen under the lock.
            ICMConfigurationSubscription subscriptionInterface;
            lock (_lockObject)
            {
                // Only load sets this interface, so subscribing works without initialize but fails
                // before load or after unload.
                if (_configurationSubscription == null)
                {
                    _logger?.Error("Subscribe: configuration subscription interface is not available");
                    return 0;
                }

                // A null callback is rejected before any native call and returns 0, the same value
                // as any other failure.
                if (callback == null)
                {
                    _logger?.Error("Subscribe: callback is null");
                    return 0;
                }

                subscriptionInterface = _configurationSubscription;
            }

            try
            {
                CMSubscriptionCallback subscriptionCallback = new(internalLogDebugMessage);
                // A new callback object is created for each subscription. Once it is passed to the
                // native side, its lifetime depends on the COM references the library holds.
                subscriptionCallback.OnConfigurationNotification += (configSource, subType) => callback(configSource, subType);

                var configId = CMConfigurations.GetGuid(source);
                var eventType = CMSubscriptionTypes.GetGuid(subscriptionType);
                // The returned id is what unsubscribe expects. A return of 0 from this method
                // always means no subscription was made.
                ulong subscriptionId;
                lock (_lockObject)
                {
                    if (!ReferenceEquals(subscriptionInterface, _configurationSubscription))
                    {
                        _logger?.Error("Subscribe: configuration subscription interface is not available");
                        return 0;
                    }

                    subscriptionInterface.subscribeToConfiguration(ref configId, ref eventType, subscriptionCallback, out subscriptionId);
                }

                _logger?.Info($"Successfully subscribed to {source}/{subscriptionType}, subscriptionId={subscriptionId}");
                return subscriptionId;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"Subscribe: failed for {source}/{subscriptionType}. Status: {CMResults.ToString(ex.HResult)}");
                return 0;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"Subscribe: failed for {source}/{subscriptionType}, exception: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Unsubscribes from configuration changes for a previous subscription.
        /// </summary>
        /// <param name="subscriptionId">Subscription ID to unsubscribe.</param>
        /// <remarks>
        /// <para><b>Thread safety:</b> Protected by internal lock.</para>
        /// <para><b>Process unsupported:</b> Unsupported in process.</para>
        /// </remarks>
        /// <returns>True if successfully unsubscribed; false otherwise.</returns>
        public bool unsubscribe(ulong subscriptionId)
        {
            // Capture references under lock
            ICMConfigurationSubscription subscriptionInterface;
            // Unsubscribe holds no local state for the subscription. The id goes straight to the
            // native interface, and any error is reported as false.
            lock (_lockObject)
            {
                if (_configurationSubscription == null)
                {
                    _logger?.Error("Unsubscribe: configuration subscription interface is not available");
                    return false;
                }

                subscriptionInterface = _configurationSubscription;
            }

            try
            {
                // The native library alone decides whether the id is valid. An unknown id is
                // reported only through the COMException branch.
                lock (_lockObject)
                {
                    if (!ReferenceEquals(subscriptionInterface, _configurationSubscription))
                    {
                        _logger?.Error("Unsubscribe: configuration subscription interface is not available");
                        return false;
                    }

                    subscriptionInterface.unsubscribeFromConfiguration(subscriptionId);
                }

                _logger?.Info($"Successfully unsubscribed subscriptionId={subscriptionId}");
                return true;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"Unsubscribe: failed for subscriptionId={subscriptionId}. Status: {CMResults.ToString(ex.HResult)}");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"Unsubscribe: failed for subscriptionId={subscriptionId}, exception: {ex.Message}");
                return false;
            }
        }
        #endregion
    }
}
