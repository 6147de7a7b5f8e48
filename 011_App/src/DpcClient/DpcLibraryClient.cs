/*
 * Loads a native DPC library, initializes it with a consumer that forwards native log and status
 * callbacks, and exposes bundle operations on the library instance it returns. InitializeAsync
 * loads the library file and its two exports, calls the initialize export to obtain an
 * IDpcLibrary, and then configures that instance; each failure undoes the steps already done.
 * SetPolicyBundleAsync and StopBundleProcessingAsync need a successful initialize and make their
 * native call while holding _libraryLock. UninitializeAsync drops the instance, calls the finalize
 * export and unloads the library. _libraryLock serializes these state changes across the
 * thread-pool work that each method starts.
 */
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.DllLoader;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DpcClient
{
    public class DpcLibraryClient : LibraryClientBase
    {
        #region Constants
        /// <summary>
        /// Export names that LoadLibraryFunctions looks up in the loaded library; they also appear
        /// in log messages.
        /// </summary>
        private const string InitializeFunctionName = "dpc_initializeLibrary";
        private const string FinalizeFunctionName = "dpc_finalizeLibrary";
        #endregion
        #region Class variables
        /// <summary>
        /// Guards _libraryLoader, the export delegates, _libraryInstance and _isInitialized across
        /// the Task.Run bodies.
        /// </summary>
        private readonly object _libraryLock = new object();
        private LibraryLoader _libraryLoader;
        private readonly string _libraryFileName;
        private readonly NLog.ILogger _logger;
        /// <summary>
        /// Set only after configuration succeeds, and cleared again by UninitializeAsync.
        /// </summary>
        private bool _isInitialized = false;
        #endregion

        #region DLL Exports
        /// <summary>
        /// Null until LoadLibraryFunctions binds them, and reset to null by ForgetLibraryFunctions
        /// whenever the loader is disposed.
        /// </summary>
        private NativeMethods.InitializeLibraryFunction? _initializeLibrary;
        private NativeMethods.FinalizeLibraryFunction? _finalizeLibrary;
        /// <summary>
        /// Passed to the initialize export; the constructor subscribes to its log and status
        /// events.
        /// </summary>
        private LibraryConsumer _libraryConsumer;
        /// <summary>
        /// Filled by the initialize export through its ref argument, and set back to null before
        /// finalize or unload.
        /// </summary>
        private IDpcLibrary? _libraryInstance = null;
        public event EventHandler<StatusChangedEventArgs>? StatusChanged;
        /// <summary>
        /// Native log messages go to this named logger, not to the injected _logger.
        /// </summary>
        private static readonly NLog.Logger DPCTraceLogger = NLog.LogManager.GetLogger("service.dpc.trace");
        #endregion

        /// <summary>
        /// An empty name is rejected with the same ArgumentNullException as a null one. The logger
        /// may be absent, and every use of it is null-conditional.
        /// </summary>
        public DpcLibraryClient([In]string consumerName, [In]string libraryFileName, [In][Optional]NLog.ILogger logger)
        {
            if (string.IsNullOrEmpty(consumerName))
                throw new ArgumentNullException(nameof(consumerName));

            if (string.IsNullOrEmpty(libraryFileName))
                throw new ArgumentNullException(nameof(libraryFileName));
            
            _libraryFileName = libraryFileName;
            _logger = logger;
            _libraryConsumer = new LibraryConsumer(consumerName);
            // The handlers are attached here, before any initialize, so callbacks raised during
            // the native initialize call already reach them.
            _libraryConsumer.OnLog += new LibraryConsumer.LogCallback(DPCCallback);
            _libraryConsumer.OnStatusChanged += OnLibraryStatusChanged;
        }
        
        /// <summary>
        /// Returns a separate InitResult for each failing step. For example, a second call after a
        /// success returns AlreadyInitialized and leaves the loaded library untouched.
        /// </summary>
        public virtual Task<InitResult> InitializeAsync()
        {
            return Task.Run(() =>
            {
                lock (_libraryLock)
                {
                    try
                    {
                        if (_isInitialized)
                        {
                            _logger?.Error("API already initialized.");
                            return InitResult.AlreadyInitialized;
                        }

                        // LoadLibrary also returns false when a loader already exists, which is
                        // reported here as LoadLibraryFailed.
                        if (!LoadLibrary())
                        {
                            return InitResult.LoadLibraryFailed;
                        }

                        if (_initializeLibrary is null)
                        {
                            _logger?.Error($"{InitializeFunctionName} is null");
                            return InitResult.InitializeFunctionMissing;
                        }
                        // The native call fills _libraryInstance by reference; on a nonzero status
                        // the loaded library is unloaded, so a later attempt can load it again.
                        int status = _initializeLibrary(_libraryConsumer, ref _libraryInstance);
                        if (status != DpcStatus.Success())
                        {
                            _logger?.Error($"{InitializeFunctionName} failed. Status: {status}");
                            UnloadLibrary();
                            return InitResult.InitializeFailed;
                        }
                    }
                    catch (Exception e)
                    {
                        UnloadLibrary();
                        _logger?.Error($"{InitializeFunctionName} failed. Exception thrown: {e.Message}, stack: {e.StackTrace}");
                        return InitResult.InitializeException;
                    }
                    
                    // Configuration runs after the try block; an exception or a non-success status
                    // finalizes the initialized library and unloads it.
                    bool configured = false;
                    try
                    {
                        // Only a status equal to DpcStatus.Success counts as configured; an
                        // exception leaves configured false.
                        configured = _libraryInstance.SetConfiguration(GetLibraryConfiguration()) == DpcStatus.Success();
                    }
                    catch (Exception e)
                    {
                        _logger?.Error($"Configuration failed. Exception thrown: {e.Message}, stack: {e.StackTrace}");
                    }

                    if (!configured)
                    {
                        _logger?.Error("Failed to initialize DPC library");
                        // The instance is dropped before the finalize export runs and the loader
                        // is disposed.
                        _libraryInstance = null;
                        _finalizeLibrary?.Invoke();
                        UnloadLibrary();
                        return InitResult.ConfigureFailed;
                    }

                    _isInitialized = true;
                    return InitResult.Success; 
                }
            });
        }

        /// <summary>
        /// Re-raises the consumer's status event with this client as the sender.
        /// </summary>
        private void OnLibraryStatusChanged(object sender, StatusChangedEventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }

        private string GetLibraryConfiguration()
        {
            // The configuration sent to the library is JSON of a JsonWrapper holding the path that
            // DorlaTorProcess.GetAbsolutePath resolves for bin\osqueryi.exe.
            return JsonConvert.SerializeObject(new JsonWrapper<string>(DorlaTorProcess.GetAbsolutePath("bin\\osqueryi.exe")));
        }

        /// <summary>
        /// Returns false only when not initialized. The finalize status is logged but does not
        /// change the result, and the library is unloaded either way.
        /// </summary>
        public virtual Task<bool> UninitializeAsync()
        {
            return Task.Run(() =>
            {
                lock (_libraryLock)
                {
                    if (!_isInitialized)
                    {
                        _logger?.Warn("API is not initialized. cannot uninitialize");
                        return false;
                    }
                    
                    _libraryInstance = null;

                    // The delegate can be null here, in which case the unload still runs.
                    if (_finalizeLibrary != null)
                    {
                        int status = _finalizeLibrary();
                        _logger?.Info($"{FinalizeFunctionName} status: {status}");
                    }

                    UnloadLibrary();
                    _isInitialized = false;

                    return true;
                } 
            });
        }

        /// <summary>
        /// Both checks run on the caller's thread before any thread-pool work starts. An empty
        /// bundle is what StopBundleProcessingAsync sends, so this method cannot pass one through.
        /// </summary>
        public virtual async Task<bool> SetPolicyBundleAsync([In]string policyBundleJson)
        { 
            if (!_isInitialized)
            {
                _logger?.Error("API is not initialized");
                return false;
            }

            if (string.IsNullOrEmpty(policyBundleJson)) 
            { 
                _logger?.Error("policyBundleJson is null or empty");
                return false; 
            }

            return await Task.Run(() =>
            {
                IDpcLibrary libraryInstance;
                IntPtr unknown;
                lock (_libraryLock)
                {
                    // The field is copied under the lock so that the null check and the call below
                    // use the same instance.
                    libraryInstance = _libraryInstance;
                    if (libraryInstance == null)
                    {
                        _logger?.Error("library instance is not available");
                        return false;
                    }

                    // Takes an extra COM reference so the object stays alive for the call.
                    unknown = Marshal.GetIUnknownForObject(libraryInstance);
                    Marshal.AddRef(unknown);

                    // SetBundle runs under the lock so uninitialize cannot finalize and free the
                    // library while the native call is still running.
                    try
                    {  
                        int result = libraryInstance.SetBundle(policyBundleJson);
                        // A non-success status is logged and gives false. Only COMException is
                        // caught here, so other exceptions fault the returned task.
                        if (result != DpcStatus.Success())
                        {
                            _logger?.Error($"Failed to Set bundle to DPC library. Status: {result}");
                            return false;
                        }

                        _logger?.Info($"Set bundle to DPC library started successfully");
                        return true;
                    }
                    catch (COMException ex)
                    {
                        _logger?.Error(ex, $"Set bundle to DPC library: Unexpected exception. Details: {ex.Message}");
                        return false;
                    }
                    finally
                    {
                        // GetIUnknownForObject returns a pointer that already carries one
                        // reference and AddRef adds a second, so two releases balance both.
                        Marshal.Release(unknown);
                        Marshal.Release(unknown);
                    }
                }

            });
        }

        /// <summary>
        /// Follows the same checks, locking and reference counting as SetPolicyBundleAsync, but
        /// hands SetBundle an empty string and reports success as stopped bundle processing.
        /// </summary>
        public virtual async Task<bool> StopBundleProcessingAsync()
        {
            if (!_isInitialized)
            {
                _logger?.Error("API is not initialized");
                return false;
            }

            return await Task.Run(() =>
            {
                IDpcLibrary libraryInstance;
                IntPtr unknown;
                lock (_libraryLock)
                {
                    libraryInstance = _libraryInstance;
                    if (libraryInstance == null)
                    {
                        _logger?.Error("library instance is not available");
                        return false;
                    }

                    unknown = Marshal.GetIUnknownForObject(libraryInstance);
                    Marshal.AddRef(unknown);

                    try
                    {
                        // An empty bundle string is the request to stop processing.
                        int result = libraryInstance.SetBundle("");
                        if (result != DpcStatus.Success())
                        {
                            _logger?.Error($"Failed to stop DPC library bundle processing. Status: {result}");
                            return false;
                        }

                        _logger?.Info($"successfully stopped DPC library bundle processing.");
                        return true;
                    }
                    catch (COMException ex)
                    {
                        _logger?.Error(ex, $"Stop bundle processing of DPC library: Unexpected exception. Details: {ex.Message}");
                        return false;
                    }
                    finally
                    {
                        // Balances the reference from GetIUnknownForObject and the one from
                        // AddRef.
                        Marshal.Release(unknown);
                        Marshal.Release(unknown);
                    }
                }
            });
        }

        /// <summary>
        /// Returns false when nothing is loaded. Otherwise it clears the delegates and disposes the
        /// loader through ForgetLibraryFunctions.
        /// </summary>
        private bool UnloadLibrary()
        {
            if (_libraryLoader == null)
            {
                return false;
            }

            _logger?.Info("Unloading library for " + _libraryFileName);
             
            ForgetLibraryFunctions();
            return true;
        }

        private void ForgetLibraryFunctions()
        {
            _initializeLibrary = null;
            _finalizeLibrary = null;
            
            // The delegates are cleared before the loader is disposed, so none of them stays
            // reachable after the library they were bound from is released.
            _libraryLoader?.Dispose();
            _libraryLoader = null;
        }

        private bool LoadLibraryFromPath()
        {
            try
            {
                // A throwing constructor counts as a load failure and leaves _libraryLoader null.
                _libraryLoader = new LibraryLoader(_libraryFileName);
                return true;
            }
            catch (Exception e)
            {
                _logger?.Error(e, "Failed to load library from " + _libraryFileName);
                return false;
            }
        }
        
        private bool LoadLibraryFunctions()
        {
            try
            {
                // If binding either export throws, the loader and both delegates are discarded, so
                // the next InitializeAsync starts again from an unloaded state.
                _initializeLibrary = _libraryLoader?.LoadFunction<NativeMethods.InitializeLibraryFunction>(InitializeFunctionName);
                _finalizeLibrary = _libraryLoader?.LoadFunction<NativeMethods.FinalizeLibraryFunction>(FinalizeFunctionName);

                return true;
            }
            catch (Exception e)
            {
                _logger?.Error($"{e} -> failed to load functions");
                ForgetLibraryFunctions();
                return false;
            }
        }

        private bool LoadLibrary()
        {
            // An existing loader is treated as a failure rather than reused.
            if (_libraryLoader != null)
            {
                _logger?.Warn("library already loaded from: " + _libraryFileName);
                return false;
            }

            if (!LoadLibraryFromPath())
            {
                _logger?.Error("Failed to load library");
                return false;
            }
            
            return LoadLibraryFunctions();
        }   

        /// <summary>
        /// Maps the native severity to the matching trace-logger method. Any other level is logged
        /// at Info with the level as a prefix, as in "[level] message".
        /// </summary>
        private void DPCCallback(LogSeverity level, string message)
        {  
            switch(level)
            {
                case LogSeverity.Error:
                    DPCTraceLogger?.Error(message);
                    break;
                case LogSeverity.Info:
                    DPCTraceLogger?.Info(message);
                    break;
                case LogSeverity.Warn:
                    DPCTraceLogger?.Warn(message);
                    break;
                case LogSeverity.Trace:
                    DPCTraceLogger?.Trace(message);
                    break;
                default:
                    DPCTraceLogger?.Info($"[{level}] {message}");
                    break;
            }
            
        }

    }
}
