using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using pm.api.constants;
using pm.api.impl;
using pm.api.interfaces;
using pm.api.interop;
using static pm.api.IPmApi;
using tornevio.library_loader;

namespace pm.api
{
    /// <summary>
    /// Provides an interface to Proactive Monitor API, wrapping the native library and exposing .NET .
    /// </summary>
    public class PmApi : IPmApi, IDisposable
    {
        /// <summary>
        /// Occurs when an event is triggered within the Proactive Monitor.
        /// </summary>
        /// <remarks>
        /// Subscribing to this event allows consumers to receive notifications of relevant events. The
        /// event is raised for each event that occurs, and consumers must attach their event handler to prevent missing
        /// important updates.
        /// </remarks>
        public event PmEventDelegate? OnPmEvent;

        /// <summary>
        /// Occurs when a new debug log message is generated within the Proactive Monitor.
        /// </summary>
        /// <remarks>
        /// Subscribe to this event to receive notifications whenever a log message is produced. This can be
        /// useful for monitoring diagnostic output or integrating logging into custom tools. The event provides access
        /// to both the message and the log severity. The event is raised for each message, and consumers must attach
        /// their event handler to prevent missing important updates.
        /// </remarks>
        public event PmDebugLogDelegate? OnDebugLogMessage;

        /// <summary>
        /// Initializes a new instance of the PmApi class with the specified consumer name, library file name,
        /// library verification callback, and optional logger.
        /// </summary>
        /// <remarks>
        /// The constructor sets up internal event handlers for PM events and debug log messages based on
        /// the provided logger. Ensure that the library file name is valid to avoid initialization errors.
        /// </remarks>
        /// <param name="consumerName">The unique identifier for the consumer using the PM API. This value is required and must not be null
        /// or empty.</param>
        /// <param name="libraryFileName">The file name or path of the library to be loaded for PM operations. This value is required and must
        /// not be null or empty.</param>
        /// <param name="libraryVerificationCallback">An optional callback function to verify the library before loading. If specified, the function
        /// should return true if the library is valid and can be loaded; otherwise, it should return false.</param>
        /// <param name="logger">An optional NLog logger instance for logging PM API events and messages. If null, logging is disabled.</param>
        /// <exception cref="ArgumentNullException">Thrown if consumerName or libraryFileName are null or empty.</exception>
        public PmApi(string consumerName, string libraryFileName, Func<string, bool>? libraryVerificationCallback = null, ILogger? logger = null)
        {
            if (string.IsNullOrEmpty(consumerName))
            {
                throw new ArgumentNullException(nameof(consumerName));
            }

            if (string.IsNullOrEmpty(libraryFileName))
            {
                throw new ArgumentNullException(nameof(libraryFileName));
            }

            _libraryFileName = libraryFileName;
            _libraryVerificationCallback = libraryVerificationCallback;
            _logger = logger;
            _pmConsumer = new PmConsumerImpl(consumerName, logger);
            _pmConsumer.OnPmEvent += internalOnPmEvent;
            _pmConsumer.OnDebugLogMessage += internalLogDebugMessage;
        }

        /// <summary>
        /// Gets a value indicating whether on-demand latency measurement is available.
        /// </summary>
        /// <remarks>
        /// <c>true</c> once a library instance has been initialized and advertises on-demand support;
        /// <c>false</c> before initialization or for libraries built without
        /// <c>PMAPI_EXPORT_ON_DEMAND_INTERFACE</c>.
        /// </remarks>
        public bool SupportsOnDemand => _onDemandMeasurer != null;

        /// <summary>
        /// Releases all resources and event handlers used by the PmApi instance.
        /// </summary>
        /// <remarks>
        /// Calling Dispose detaches all registered event handlers and releases event-related resources.
        /// After Dispose is called, the PmApi instance should not be used. Failing to call Dispose may result in
        /// resource leaks or prevent the object from being garbage collected.
        /// </remarks>
        public void Dispose()
        {
            _pmConsumer.OnPmEvent -= internalOnPmEvent;
            _pmConsumer.OnDebugLogMessage -= internalLogDebugMessage;
        }

        /// <summary>
        /// Loads and initializes the proactive-monitor library with the specified parameters.
        /// </summary>
        /// <remarks>This method loads the PM Library, creates a library instance and sends the
        /// JSON parameters to its initialize() method.</remarks>
        /// <param name="paramsJson">JSON parameters string.</param>
        public async Task<bool> InitializeAsync(string paramsJson)
        {
            // All lifecycle state changes happen under _lockObject on a pool thread, so concurrent
            // Initialize and Uninitialize calls run one after another.
            return await Task.Run(() =>
            {
                lock (_lockObject)
                {
                    // A second initialize is refused rather than treated as a no-op, so callers
                    // must uninitialize before initializing again.
                    if (_initialized)
                    {
                        _logger?.Error("PM API is already initialized.");
                        return false;
                    }

                    if (!Load())
                    {
                        _logger?.Error("Failed to load proactive-monitor library");
                        return false;
                    }

                    try
                    {
                        if (_initializeLibraryFunction == null)
                        {
                            return false;
                        }

                        // A failing status here leaves the instance unset, so the finally block
                        // below unloads the library without any finalize call.
                        int hr = _initializeLibraryFunction(_pmConsumer, ref _pmLibraryInstance);
                        if (hr != HRESULT.PM_S_OK)
                        {
                            _logger?.Error($"{nameof(NativeMethods.pm_initializeLibrary)} failed. Status: {hr}");
                            return false;
                        }

                        try
                        {
                            // The null-forgiving operator relies on a PM_S_OK status always
                            // handing back an instance; if it did not, the resulting exception is
                            // not a COMException and escapes this catch.
                            _pmLibraryInstance!.initialize(paramsJson);
                            // The flag is set before binding on-demand support, so a failed
                            // capability check never undoes an initialization that already
                            // succeeded.
                            _initialized = true;
                            // BindOnDemand catches its own exceptions and returns null, so
                            // SupportsOnDemand is simply false for libraries without IPmOnDemand.
                            _onDemandMeasurer = BindOnDemand();
                        }
                        catch (COMException ex)
                        {
                            _logger?.Error(ex, $"Library initialize failed. Status: {ex.HResult}");
                            // The instance is released and finalize runs while the native module
                            // is still loaded; the finally block unloads it only after this.
                            Marshal.ReleaseComObject(_pmLibraryInstance!);
                            _pmLibraryInstance = null;
                            _finalizeLibraryFunction?.Invoke();
                        }
                    }
                    finally
                    {
                        // Every failed path, including a missing entry point or a rejected
                        // initialize, unloads here, so a later InitializeAsync can call Load
                        // again.
                        if (!_initialized)
                        {
                            Unload();
                        }
                    }

                    return _initialized;
                }
            });
        }

        /// <summary>
        /// Applies a new configuration to the initialized library instance.
        /// </summary>
        /// <param name="configJson">The configuration in pm_config.json schema.</param>
        public async Task<bool> ConfigureAsync(string configJson)
        {
            return await Task.Run(() =>
            {
                // The instance is only read under the lock and the call runs outside it, so a long
                // native configure never blocks Uninitialize; a concurrent release then shows up
                // as InvalidComObjectException.
                IPmLibrary? pmLibrary;
                lock (_lockObject)
                {
                    pmLibrary = _pmLibraryInstance;
                }

                if (pmLibrary == null)
                {
                    _logger?.Error("Configure: library instance is not available");
                    return false;
                }

                try
                {
                    pmLibrary.configure(configJson);
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, $"Configure: failed. Status: {ex.HResult}");
                    return false;
                }
                catch (InvalidComObjectException ex)
                {
                    _logger?.Error(ex, "Configure: library instance was released concurrently");
                    return false;
                }
            });
        }

        /// <summary>
        /// Starts the proactive-monitor library components.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            return await Task.Run(() =>
            {
                // Same pattern as ConfigureAsync: read the instance under the lock, call it
                // outside, and treat a concurrent release as a failure.
                IPmLibrary? pmLibrary;
                lock (_lockObject)
                {
                    pmLibrary = _pmLibraryInstance;
                }

                if (pmLibrary == null)
                {
                    _logger?.Error("Start: library instance is not available");
                    return false;
                }

                try
                {
                    pmLibrary.start();
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, $"Start: failed. Status: {ex.HResult}");
                    return false;
                }
                catch (InvalidComObjectException ex)
                {
                    _logger?.Error(ex, "Start: library instance was released concurrently");
                    return false;
                }
            });
        }

        /// <summary>
        /// Stops the proactive-monitor library components.
        /// </summary>
        public async Task<bool> StopAsync()
        {
            return await Task.Run(() =>
            {
                // Same pattern as ConfigureAsync: read the instance under the lock, call it
                // outside, and treat a concurrent release as a failure.
                IPmLibrary? pmLibrary;
                lock (_lockObject)
                {
                    pmLibrary = _pmLibraryInstance;
                }

                if (pmLibrary == null)
                {
                    _logger?.Error("Stop: library instance is not available");
                    return false;
                }

                try
                {
                    pmLibrary.stop();
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, $"Stop: failed. Status: {ex.HResult}");
                    return false;
                }
                catch (InvalidComObjectException ex)
                {
                    _logger?.Error(ex, "Stop: library instance was released concurrently");
                    return false;
                }
            });
        }

        /// <summary>
        /// Releases the library instance and resources.
        /// </summary>
        public async Task<bool> UninitializeAsync()
        {
            return await Task.Run(() =>
            {
                lock (_lockObject)
                {
                    if (!_initialized)
                    {
                        _logger?.Warn("PM API is not initialized. Cannot uninitialize.");
                        return false;
                    }

                    // Refuse new on-demand requests before releasing the instance
                    _onDemandMeasurer = null;

                    // Uninitialize library instance
                    try
                    {
                        // A failing uninitialize is logged but does not stop the teardown; the
                        // instance is still released, finalized and unloaded.
                        _pmLibraryInstance?.uninitialize();
                    }
                    catch (COMException cle)
                    {
                        _logger?.Error(cle, $"Library uninitialize failed. Status: {cle.HResult}");
                    }
                    if (_pmLibraryInstance != null)
                    {
                        Marshal.ReleaseComObject(_pmLibraryInstance);
                        _pmLibraryInstance = null;
                    }

                    // Finalize the library before unloading it.
                    if (_finalizeLibraryFunction != null)
                    {
                        // Finalize has to run before Unload, which clears this delegate and frees
                        // the module it points into.
                        int hr = _finalizeLibraryFunction();
                        _logger?.Info($"{nameof(NativeMethods.pm_finalizeLibrary)} status: {hr}");
                    }

                    Unload();
                    _initialized = false;
                    return true;
                }
            });
        }

        /// <summary>
        /// Runs a one-shot on-demand latency measurement.
        /// </summary>
        /// <param name="data">Flags selecting which components to include (optional).</param>
        /// <param name="cancellationToken">Cooperative cancel; the native payload is abandoned on cancel.</param>
        /// <returns>The result as a JSON string (see Proactive_Monitor_API.md "Object 8").</returns>
        /// <exception cref="PmMeasurementException">If the library lacks on-demand support,
        /// the instance is not active, or the measurement fails.</exception>
        public Task<string> MeasureAsync(PmData data, CancellationToken cancellationToken = default)
        {
            // The volatile field is read once, so a concurrent Uninitialize that clears it cannot
            // turn into a null dereference between the check and the call.
            var measurer = _onDemandMeasurer;
            if (measurer == null)
            {
                // Failures are returned as faulted tasks rather than thrown synchronously, so
                // callers see them only when awaiting.
                return Task.FromException<string>(
                    new PmMeasurementException(HRESULT.PM_E_NOT_ACTIVE));
            }
            return measurer.MeasureAsync(data, cancellationToken);
        }

        // QI IPmOnDemand from the initialized instance; null when unsupported
        private PmOnDemandMeasurer? BindOnDemand()
        {
            try
            {
                // The cast is a COM QueryInterface on the native instance and may throw, which the
                // catch below turns into null.
                if (_pmLibraryInstance is IPmOnDemand onDemand)
                {
                    return new PmOnDemandMeasurer(onDemand, _logger);
                }
                _logger?.Warn("On-demand measurement unsupported by " + _libraryFileName);
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, "On-demand capability check failed for " + _libraryFileName);
            }
            return null;
        }

        // Call OnPmEvent if set only.
        private void internalOnPmEvent(Guid eventId, string eventData)
        {
            OnPmEvent?.Invoke(eventId, eventData);
        }

        // Forward log messages to OnDebugLogMessage if set, and to _logger if not null.
        private void internalLogDebugMessage(LogSeverity severity, string message)
        {
            OnDebugLogMessage?.Invoke(severity, message);
            // Subscribers get the raw message first, and the NLog logger gets it as well; values
            // outside the enum are logged at Info with the number in front.
            switch (severity)
            {
                case LogSeverity.Error:
                    _logger?.Error(message);
                    break;
                case LogSeverity.Info:
                    _logger?.Info(message);
                    break;
                case LogSeverity.Warning:
                    _logger?.Warn(message);
                    break;
                case LogSeverity.Trace:
                    _logger?.Trace(message);
                    break;
                default:
                    _logger?.Info($"[{severity}] {message}");
                    break;
            }
        }

        #region Native Library Loader

        bool Load()
        {
            // Load refuses to reload over an existing loader; InitializeAsync then reports a load
            // failure instead of leaking the first handle.
            if (_libraryHelper != null)
            {
                _logger?.Warn("Proactive-monitor library already loaded from: " + _libraryFileName);
                return false;
            }

            bool successful = false;
            try
            {
                // LoadFunction failures after the loader exists are handled too: the finally block
                // disposes the half-built loader and clears both delegates.
                _libraryHelper = new LibraryLoader(_libraryFileName, internalVerifyLibrary);
                _initializeLibraryFunction = _libraryHelper.LoadFunction<NativeMethods.pm_initializeLibrary>();
                _finalizeLibraryFunction = _libraryHelper.LoadFunction<NativeMethods.pm_finalizeLibrary>();
                _logger?.Info("Proactive-monitor library was loaded successfully from " + _libraryFileName);
                successful = true;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Failed to load library from " + _libraryFileName);
            }
            finally
            {
                if (!successful)
                {
                    _initializeLibraryFunction = null;
                    _finalizeLibraryFunction = null;
                    if (_libraryHelper != null)
                    {
                        _libraryHelper.Dispose();
                        _libraryHelper = null;
                    }
                }
            }

            return successful;
        }

        bool Unload()
        {
            // unload library already unloaded or never loaded
            if (_libraryHelper == null)
            {
                return false;
            }
            _logger?.Info("Unloading library for " + _libraryFileName);
            _initializeLibraryFunction = null;
            _finalizeLibraryFunction = null;
            _libraryHelper.Dispose();
            _libraryHelper = null;
            return true;
        }

        // Verify the library file name and provide defaults if necessary
        // This is a callback function that will be registered with LibraryLoader
        private bool internalVerifyLibrary(string libraryFileName)
        {
            // Relative paths are always rejected before any user callback runs; with no callback,
            // any fully qualified path is accepted.
            if (!Path.IsPathFullyQualified(libraryFileName))
            {
                return false;
            }
            return _libraryVerificationCallback == null ? true : _libraryVerificationCallback(libraryFileName);
        }

        #endregion

        #region Member data
        private readonly object _lockObject = new object();
        private readonly ILogger? _logger;
        private readonly string _libraryFileName;
        private readonly Func<string, bool>? _libraryVerificationCallback;
        private NativeMethods.pm_initializeLibrary? _initializeLibraryFunction;
        private NativeMethods.pm_finalizeLibrary? _finalizeLibraryFunction;
        private LibraryLoader? _libraryHelper;
        private IPmLibrary? _pmLibraryInstance;
        /// <summary>
        /// Volatile because MeasureAsync reads it without taking _lockObject.
        /// </summary>
        private volatile PmOnDemandMeasurer? _onDemandMeasurer;
        private readonly PmConsumerImpl _pmConsumer;
        private bool _initialized = false;

        #endregion
    }
}
