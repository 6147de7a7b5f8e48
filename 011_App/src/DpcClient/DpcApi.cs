/*
 * Wraps a native library loaded from a file: ProbeHostAsync loads it, binds dpc_initializeLibrary
 * and dpc_finalizeLibrary, gets a command handler and initializes it with a JSON string, and
 * IsInternetReachableAsync finalizes and unloads it again. IsHostReachableAsync and
 * IsDnsWorkingAsync pass bundle strings to that handler. syncRoot guards the loader, the
 * delegates, commandHandler and isInitialized, so loading, unloading and taking the handler happen
 * one at a time. Each public call does its work on the thread pool through Task.Run. A consumer
 * built in the constructor forwards the library's log messages to the "dpc" logger and re-raises
 * its events with this instance as sender.
 */
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DpcInterop.NativeDelegates;
using Logging;
using DpcConsumers;
using DpcCommands;
using DpcEvents;
using ConnectivityProbes;
using ErrorCodeEncoding;
using DorlaTor.Core.DllLoader;
using DpcLoadResult = ConnectivityProbes.IConnectivityProbe.DpcLoadResult;
using LogSeverity = pm.api.constants.LogSeverity;

namespace DpcClient
{
    public class DpcApi : IConnectivityProbe
    {
        /// <summary>
        /// Lock shared by load, unload and the bundle calls; it is held for the whole of
        /// InitializeLibrary and Uninitialize.
        /// </summary>
        private readonly object syncRoot;
        private LibraryLoader? libraryLoader;
        private readonly string libraryFileName;
        private readonly ILogger? logger;
        /// <summary>
        /// Static, so every instance writes the library's own messages to the same "dpc" logger.
        /// </summary>
        private static readonly Logger? dpcLogger = LogManager.GetLogger("dpc");
        /// <summary>
        /// Set only after both the native initialize call and the handler's Initialize succeed, and
        /// cleared only by Uninitialize.
        /// </summary>
        private bool isInitialized;
        private DpcInitializeLibrary? initializeLibrary;
        private DpcFinalizeLibrary? finalizeLibrary;
        private DpcConsumer? consumer;
        /// <summary>
        /// Filled by dpc_initializeLibrary through its ref parameter; null means there is no
        /// handler to send bundles to.
        /// </summary>
        private IDpcCommandHandler? commandHandler;

        public event EventHandler<DpcEventArgs> DpcEventReceived;

        public DpcApi([In] string consumerName, [In] string libraryFileName, [In][Optional] ILogger? logger)
        {
            syncRoot = new object();

            // An empty string is rejected as well as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(consumerName)) { throw new ArgumentNullException(nameof(consumerName)); }

            if (string.IsNullOrEmpty(libraryFileName)) { throw new ArgumentNullException(nameof(libraryFileName)); }

            this.libraryFileName = libraryFileName;
            this.logger = logger;

            // The consumer and its handlers are wired once here and live for the whole object; the
            // same consumer is passed to every dpc_initializeLibrary call.
            consumer = new DpcConsumer(consumerName);
            consumer.MessageReceived += OnConsumerMessage;
            consumer.EventReceived += OnConsumerEventReceived;
        }

        public virtual async Task<DpcLoadResult> ProbeHostAsync(string dpcParamsJson)
        {
            if (string.IsNullOrEmpty(dpcParamsJson))
            {
                throw new InvalidOperationException("[DpcApi] dpcParamsJson should be non null and not empty");
            }

            // The load runs on a pool thread, and its outcome comes back as a DpcLoadResult rather
            // than an exception.
            return await Task.Run(() => InitializeLibrary(dpcParamsJson));
        }

        private void OnConsumerEventReceived(object sender, DpcEventArgs e)
        {
            DpcEventReceived?.Invoke(this, e);
        }

        private DpcLoadResult InitializeLibrary(string dpcParamsJson)
        {
            lock (syncRoot)
            {
                try
                {
                    // A second load while initialized is refused, so the loaded library and
                    // handler are never replaced.
                    if (isInitialized)
                    {
                        logger?.Error("API already initialized.");
                        return DpcLoadResult.ErrorApiAlreadyInitialized;
                    }

                    // A false result here also covers the case where a library is still loaded.
                    if (!LoadLibrary())
                    {
                        return DpcLoadResult.ErrorFailedToLoadLibrary;
                    }

                    if (initializeLibrary == null)
                    {
                        logger?.Error("dpc_initializeLibrary is null");
                        return DpcLoadResult.ErrorDpcInitializeLibraryIsNull;
                    }

                    // The native call receives the consumer and writes the handler into
                    // commandHandler.
                    var status = initializeLibrary(consumer, ref commandHandler);

                    if (status != ErrorCodeBits.PackedCodeNone)
                    {
                        logger?.Error($"dpc_initializeLibrary failed. Status: {status}");
                        // On a failed status the library is unloaded without calling
                        // dpc_finalizeLibrary.
                        UnloadLibrary();
                        return DpcLoadResult.ErrorDpcInitializeLibraryFailed;
                    }
                }
                catch (Exception ex)
                {
                    // An exception unloads the library here, as a failed status above does, so a
                    // later attempt starts from scratch.
                    UnloadLibrary();
                    logger?.Error($"dpc_initializeLibrary failed. Exception thrown: {ex.Message}, stack: {ex.StackTrace}");
                    return DpcLoadResult.ErrorDpcInitializeLibraryExceptionThrown;
                }

                //If we could successfully load the library file, then, call the function which initializes the library object.
                // An exception from it is handled as a failed status: finalize, then unload.
                bool coreInitialized = false;
                try
                {
                    coreInitialized = commandHandler.Initialize(dpcParamsJson) == ErrorCodeBits.PackedCodeNone;
                }
                catch (Exception ex)
                {
                    logger?.Error($"Initialize of DPC library failed. Exception thrown: {ex.Message}, stack: {ex.StackTrace}");
                }

                if (!coreInitialized)
                {
                    logger?.Error("Failed to initialize DPC library");
                    // The handler is dropped before finalize and unload, so no later bundle call
                    // can take it while the library goes away.
                    commandHandler = null;
                    finalizeLibrary?.Invoke();
                    UnloadLibrary();
                    return DpcLoadResult.ErrorInitCoreFailed;
                }

                // Reached only when the library, both bindings and the handler's Initialize have
                // all succeeded.
                isInitialized = true;

                return DpcLoadResult.Success;
            }
        }

        /// <summary>
        /// Reverses a successful load: drops the handler, calls dpc_finalizeLibrary if it was
        /// bound, then unloads; it returns false, doing nothing, when not initialized.
        /// </summary>
        private bool Uninitialize()
        {
            lock (syncRoot)
            {
                if (!isInitialized)
                {
                    logger?.Warn("API is not initialized. cannot uninitialize");
                    return false;
                }

                // Cleared under the lock first, so a bundle call that takes the handler afterwards
                // sees null and returns false.
                commandHandler = null;

                if (finalizeLibrary != null)
                {
                    var status = finalizeLibrary();
                    // The finalize status is only logged; the library is unloaded whatever it
                    // returns.
                    logger?.Info($"dpc_finalizeLibrary status: {status}");
                }

                UnloadLibrary();

                isInitialized = false;

                return true;
            }
        }

        /// <summary>
        /// Runs Uninitialize on a pool thread and returns its result.
        /// </summary>
        public virtual async Task<bool> IsInternetReachableAsync()
        {
            return await Task.Run(Uninitialize);
        }

        /// <summary>
        /// Returns false when nothing is loaded, so calling it twice is harmless.
        /// </summary>
        private bool UnloadLibrary()
        {
            if (libraryLoader == null)
            {
                return false;
            }

            logger?.Info("Unloading library for " + libraryFileName);

            ReleaseLibrary();

            return true;
        }

        /// <summary>
        /// Clears both delegates before disposing the loader, so no binding outlives the library it
        /// came from.
        /// </summary>
        private void ReleaseLibrary()
        {
            initializeLibrary = null;
            finalizeLibrary = null;
            libraryLoader?.Dispose();
            libraryLoader = null;
        }

        private bool LoadLibraryFile()
        {
            try
            {
                libraryLoader = new LibraryLoader(libraryFileName, null);
                return true;
            }
            catch (Exception e)
            {
                logger?.Error(e, "Failed to load library from " + libraryFileName);
                return false;
            }
        }

        /// <summary>
        /// If binding either export throws, the library is released at once, leaving no loader
        /// behind.
        /// </summary>
        private bool LoadFunctions()
        {
            try
            {
                initializeLibrary = libraryLoader?.LoadFunction<DpcInitializeLibrary>("dpc_initializeLibrary");
                finalizeLibrary = libraryLoader?.LoadFunction<DpcFinalizeLibrary>("dpc_finalizeLibrary");
                return true;
            }
            catch (Exception e)
            {
                logger?.Error($"{e} -> failed to load functions");
                ReleaseLibrary();
                return false;
            }
        }

        private bool LoadLibrary()
        {
            // A loader still present here refuses a second load instead of loading over it.
            if (libraryLoader != null)
            {
                logger?.Warn("library already loaded from: " + libraryFileName);
                return false;
            }

            if (!LoadLibraryFile())
            {
                logger?.Error("Failed to load library");
                return false;
            }

            return LoadFunctions();
        }

        /// <summary>
        /// Maps the library's severities to NLog levels; any other severity is logged at Info with
        /// the severity value as a prefix.
        /// </summary>
        private void OnConsumerMessage(LogSeverity severity, string message)
        {
            switch (severity)
            {
                case LogSeverity.Error:
                    dpcLogger?.Error(message);
                    break;
                case LogSeverity.Info:
                    dpcLogger?.Info(message);
                    break;
                case LogSeverity.Warning:
                    dpcLogger?.Warn(message);
                    break;
                case LogSeverity.Trace:
                    dpcLogger?.Trace(message);
                    break;
                default:
                    dpcLogger?.Info($"[{severity}] {message}");
                    break;
            }
        }

        public virtual async Task<bool> IsHostReachableAsync([In] string policyBundleJson)
        {
            // This check is made before the lock; the handler itself is taken again under the lock
            // inside the task.
            if (!isInitialized)
            {
                logger?.Error("API is not initialized");
                return false;
            }

            if (string.IsNullOrEmpty(policyBundleJson))
            {
                logger?.Error("policyBundleJson is null or empty");
                return false;
            }

            return await Task.Run(() =>
            {
                IDpcCommandHandler library;
                IntPtr unknown;
                // Only the handler reference is taken under the lock; SetBundle runs outside it,
                // so a long call does not block load or unload.
                lock (syncRoot)
                {
                    library = commandHandler;

                    if (library == null)
                    {
                        logger?.Error("library instance is not available");
                        return false;
                    }

                    // GetIUnknownForObject adds one reference and AddRef a second, which keeps the
                    // object alive while SetBundle runs even if Uninitialize drops commandHandler
                    // in the meantime.
                    unknown = Marshal.GetIUnknownForObject(library);
                    Marshal.AddRef(unknown);
                }

                try
                {
                    // Only a PackedCodeNone status counts as success; any other status is logged
                    // and gives false.
                    int status = library.SetBundle(policyBundleJson);

                    if (status != ErrorCodeBits.PackedCodeNone)
                    {
                        logger?.Error($"Failed to Set bundle to DPC library. Status: {status}");
                        return false;
                    }

                    logger?.Info("Set bundle to DPC library started successfully");
                    return true;
                }
                catch (COMException e)
                {
                    logger?.Error(e, "Set bundle to DPC library: Unexpected exception. Details: " + e.Message);
                    return false;
                }
                finally
                {
                    // The two releases balance the two references taken under the lock, on every
                    // path including a COMException.
                    Marshal.Release(unknown);
                    Marshal.Release(unknown);
                }
            });
        }

        /// <summary>
        /// Uses the same snapshot and reference pattern as IsHostReachableAsync but sends an empty
        /// string as the bundle; the log calls this stopping bundle processing.
        /// </summary>
        public virtual async Task<bool> IsDnsWorkingAsync()
        {
            if (!isInitialized)
            {
                logger?.Error("API is not initialized");
                return false;
            }

            return await Task.Run(() =>
            {
                IDpcCommandHandler? library;
                IntPtr unknown;
                lock (syncRoot)
                {
                    library = commandHandler;

                    if (library == null)
                    {
                        logger?.Error("library instance is not available");
                        return false;
                    }

                    unknown = Marshal.GetIUnknownForObject(library);
                    Marshal.AddRef(unknown);
                }

                try
                {
                    // Only COMException is caught below; any other exception from SetBundle faults
                    // the returned task after the references are released.
                    int status = library.SetBundle("");

                    if (status != ErrorCodeBits.PackedCodeNone)
                    {
                        logger?.Error($"Failed to stop DPC library bundle processing. Status: {status}");
                        return false;
                    }

                    logger?.Info("successfully stopped DPC library bundle processing.");
                    return true;
                }
                catch (COMException e)
                {
                    logger?.Error(e, "Stop bundle processing of DPC library: Unexpected exception. Details: " + e.Message);
                    return false;
                }
                finally
                {
                    Marshal.Release(unknown);
                    Marshal.Release(unknown);
                }
            });
        }
    }
}
