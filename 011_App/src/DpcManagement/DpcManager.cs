/*
 * Manages the lifecycle of one native DPC connectivity probe and re-raises its events to
 * subscribers. SendCommandAsync stores the tenant, device and sid identifiers, builds a JSON init
 * payload (a per-sid working directory plus a feature-flag value), then creates and probes the
 * native API. ValidateAsync passes a policy bundle to that instance, and DisconnectAsync calls the
 * check it logs as stopping. ConnectAsync and Dispose release the instance and clear NativeApi.
 * Each lifecycle call runs under one single-slot semaphore, so these calls never overlap.
 */
#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.EventReporter;
using Newtonsoft.Json;
using System.IO;
using ConnectivityProbes;
using DpcClient;
using DpcEvents;
using EventReporting;
using RemoteCommands;
using AgentConfiguration;
using DorlaTor.Core.Sdp.Services;

namespace DpcManagement;

public class DpcManager : IRemoteCommandChannel, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The native library is expected next to the executable; the path is handed to DpcApi when the
    /// instance is created.
    /// </summary>
    private static readonly string DpcDllPath = Path.Combine(DorlaTorProcess.ExeDir, "dpc.dll");
    /// <summary>
    /// Initial count 1 makes this a mutex for all lifecycle calls; SemaphoreSlim is not reentrant,
    /// so a method holding it must not call another method that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _dpcLifecycleSemaphore = new SemaphoreSlim(1);
    /// <summary>
    /// Event raised when the DPC API reports an event.
    /// </summary>
    public event EventHandler<DpcEventArgs>? DpcEvent;

    private readonly EventReporterBase? _yarkonReporter;
    private readonly GlobalConfigManager _globalConfigManager;
    private readonly IDpcEventReporter? _dpcEventReporter;
    /// <summary>
    /// Defaults to false until the feature-flag callback fires; it is read only when init params
    /// are built.
    /// </summary>
    private bool _globalconfigAsyncMode;

    /// <summary>
    /// Set by SendCommandAsync and cleared on any failed initialization; the build methods throw
    /// while these are null or whitespace.
    /// </summary>
    private string? _tenantId;
    private string? _deviceId;
    private string? _sid;

    /// <summary>
    /// DPC API instance; null when not initialized.
    /// </summary>
    protected IConnectivityProbe? NativeApi;
    
    
    /// <summary>
    /// Only stores the new value, so a flag change reaches the native API only through the params
    /// of the next SendCommandAsync.
    /// </summary>
    private void onDpcAsyncFeatureFlagChange(bool value)
    {
        Log.Info($"[DpcManager] {"ffKey.agent.asyncDPCskip"} flag changed to: {value}");
        _globalconfigAsyncMode = value;
    }


    /// <summary>
    /// Constructs the path where DPC configuration files will be stored.
    /// </summary>
    protected string BuildWorkingDirPath()
    {
        // Validate _sid is set before constructing path
        if (string.IsNullOrWhiteSpace(_sid))
            throw new InvalidOperationException("[DpcManager] ConstructWorkingDirPath called before Initialize. The _sid field must be set via Initialize method before constructing the working directory path.");
        
        // With sid "abc" this yields <LocalApplicationData>\<ProductName>\abc\dpc.
        var wheresDPC = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            DorlaTorProcess.ProductName,
            _sid,
            "dpc");

        CreateDirectorySafely(wheresDPC);

        return wheresDPC;
    }


    /// <summary>
    /// Creates the directory if it does not exist yet.
    /// </summary>
    private static void CreateDirectorySafely(string path)
    {
        // Every failure is rethrown as InvalidOperationException, the type SendCommandAsync
        // catches, so a directory that cannot be created makes initialization return false instead
        // of throwing.
        try
        {
            var directoryInfo = Directory.CreateDirectory(path);
            Log.Trace("[DpcManager] Directory exists or created at: " + directoryInfo.FullName);
        }
        catch (IOException ioEx)
        {
            Log.Warn(ioEx, "An I/O exception occurred");
            throw new InvalidOperationException($"[DpcManager] CreateDirectorySafely failed: An I/O exception occurred: {ioEx.Message}");
        }
        catch (UnauthorizedAccessException authEx)
        {
            Log.Warn(authEx, "Unauthorized access");
            throw new InvalidOperationException($"[DpcManager] CreateDirectorySafely failed: Unauthorized access: {authEx.Message}");
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "An error occurred");
            throw new InvalidOperationException($"[DpcManager] CreateDirectorySafely failed: An error occurred: {ex.Message}");
        }
    }


    /// <summary>
    /// Builds the JSON parameters passed to the DPC API on initialization.
    /// </summary>
    /// <returns></returns>
    protected string? BuildInitializeParamsJson()
    {
        // Validate that Initialize() was called first
        if (string.IsNullOrWhiteSpace(_tenantId))
        {
            Log.Warn("[DpcManager] ConstructDpcInitializeParamsJson called with null or empty tenantId.");
            throw new InvalidOperationException("[DpcManager] ConstructDpcInitializeParamsJson called before Initialize. The _tenantId field must be set via Initialize method before constructing DPC initialization parameters.");
        }
            

        if (string.IsNullOrWhiteSpace(_deviceId))
        {
            Log.Warn("[DpcManager] ConstructDpcInitializeParamsJson called with null or empty deviceId.");
            throw new InvalidOperationException("[DpcManager] ConstructDpcInitializeParamsJson called before Initialize. The _deviceId field must be set via Initialize method before constructing DPC initialization parameters.");
        }


        // Building WorkDirectoryPath checks _sid and creates the directory as a side effect;
        // tenant and device are checked first.
        AgentConfig initializeParams = new()
        {
            WorkDirectoryPath = BuildWorkingDirPath(),
            AsyncDpcSkip = _globalconfigAsyncMode,
            TenantId = _tenantId,
            DeviceId = _deviceId
        };

        // Serialized with Newtonsoft's default settings, so the JSON keys follow AgentConfig's
        // property names.
        return Newtonsoft.Json.JsonConvert.SerializeObject(initializeParams);
    }



    /// <summary>
    /// A null yarkonReporter or dpcEventReporter is accepted because every later use goes through
    /// null-conditional calls; only globalConfigManager is required, since the flag subscription
    /// needs it.
    /// </summary>
    public DpcManager(EventReporterBase yarkonReporter, GlobalConfigManager globalConfigManager, IDpcEventReporter dpcEventReporter)
    {
        _yarkonReporter = yarkonReporter;
        if (_yarkonReporter == null)
            Log?.Warn("got null Yarkon Reporter");

        // globalConfigManager is required for feature flag checks; throw if null
        if (globalConfigManager == null)
        {
            Log.Warn("[DpcManager] GlobalConfigManager cannot be null when initializing DpcManager");
            throw new ArgumentNullException(nameof(globalConfigManager), "[DpcManager] GlobalConfigManager cannot be null when initializing DpcManager.");
        }
        _globalConfigManager = globalConfigManager;
        _dpcEventReporter = dpcEventReporter;
        
        // Subscribe to flag changes
        globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.asyncDPCskip", onDpcAsyncFeatureFlagChange);
    }

    /// <summary>
    /// Creates the DPC API instance if none exists yet.
    /// </summary>
    /// <returns>True if a new instance was created, false otherwise.</returns>


    protected virtual bool CreateDpcApi()
    {
        // Keeps a single native instance; a second initialization is refused rather than replacing
        // the live one.
        if (NativeApi != null)
        {
            Log.Info("[DPC] already initialized");
            return false;
        }

        NativeApi = new DpcApi(DorlaTorProcess.ProductName, DpcDllPath, Log);

        return true;
    }


    /// <summary>
    /// Clears initialization identifiers set by Initialize.
    /// </summary>
    private void clearInitIdentifiers()
    {
        _tenantId = null;
        _deviceId = null;
        _sid = null;
    }

    /// <summary>
    /// Initialize the DPC API with required identifiers.
    /// This MUST be called before ValidateAsync() to properly construct the working directory path.
    /// </summary>
    /// <param name="tenantId">The tenant ID.</param>
    /// <param name="deviceId">The device ID.</param>
    /// <param name="sid">The session/device ID (required for DPC working directory path construction).</param>

    public virtual async Task<bool> SendCommandAsync(string tenantId, string deviceId, string sid)
    {
        // Waits for any running lifecycle call, so identifiers and NativeApi are never changed
        // while another call uses them.
        await _dpcLifecycleSemaphore.WaitAsync();
        try
        {
            // Validate input parameters
            if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(sid))
            {
                Log.Error("[DPC] initialization failed: tenantId, deviceId, and sid must be non-null and not whitespace.");
                // Clearing here ensures identifiers from an earlier call are not left behind for
                // the build methods.
                clearInitIdentifiers();
                return false;
            }

            // Store identifiers for use in BuildInitializeParamsJson
            _tenantId = tenantId;
            _deviceId = deviceId;
            _sid = sid;

            // Params are built before the instance is created, so a validation or directory
            // failure throws before any native API exists.
            var initializeParamsJson = BuildInitializeParamsJson();

            // Create DPC API instance

            if (!CreateDpcApi())
            {
                // This path returns without clearing identifiers, so the values just stored stay
                // in the fields.
                Log.Warn("[DPC] DPC API instance already created");
                return false;
            }

            // The base CreateDpcApi sets NativeApi before returning true, which the null-forgiving
            // operators rely on.
            var initResult = await NativeApi?.ProbeHostAsync(initializeParamsJson!)!;

            if (initResult == IConnectivityProbe.DpcLoadResult.Success)
            {
                // The event is forwarded only after a successful probe, once per newly created
                // instance.
                NativeApi!.DpcEventReceived += handleDpcEvent;
                Log.Info("[DPC] initialization succeeded");
                return true;
            }
            else if (initResult == IConnectivityProbe.DpcLoadResult.ErrorFailedToLoadLibrary)
            {
                // Only a library-load failure is reported to both reporters; other non-success
                // results are only logged.
                _yarkonReporter?.ReportEvent(ReportingEvent.BuilDPCFailureEvent("loadLibraryFailed"));
                _dpcEventReporter?.ReportDpcError(DpcError.LoadLibraryFailed, "FINAL_FAILURE", DateTime.UtcNow);
            }


            Log.Error($"[DPC] initialization failed");
            clearInitIdentifiers();
            return false;
        }
        catch (InvalidOperationException ex)
        {
            // Catches the exceptions raised by the build methods and directory creation, turning
            // them into a false result with cleared identifiers.
            Log.Error(ex, $"[DPC] InvalidOperationException exception thrown");
            clearInitIdentifiers();
            return false;
        }
        finally
        { _dpcLifecycleSemaphore.Release(); }
    }


    /// <summary>
    /// Re-raises with this manager as sender, so subscribers never see the native instance.
    /// </summary>
    private void handleDpcEvent(object? sender, DpcEventArgs e)
    {
        // Re-raise DPC event for subscribers

        DpcEvent?.Invoke(this, e);
    }


    /// <summary>
    /// Uninitializes the DPC API, optionally acquiring the lifecycle lock.
    /// </summary>

    private async Task<bool> uninitializeInternal(bool acquireLock = true)
    {
        // Early check avoids waiting on the lock when there is nothing to release.
        if (NativeApi == null)
        {

            Log.Info($"[DPC] uninitializeInternal: API is not initialized, _dpcApi is null");
            return false;
        }
        if (acquireLock)
            await _dpcLifecycleSemaphore.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have cleared NativeApi while
            // this one waited.
            if (NativeApi == null)
            {
                Log.Info($"[DPC] uninitializeInternal: API is not initialized, _dpcApi is null");
                return false;
            }

            if (await NativeApi.IsInternetReachableAsync())
            {
                Log.Info($"[DPC] uninitialization succeeded");
                // NativeApi is dropped only on a true result; on false the instance stays, and a
                // later SendCommandAsync will still find it and return false.
                NativeApi = null;
                return true;
            }
            else
            {
                Log.Error($"[DPC] uninitialization failed");
                return false;
            }
        }
        finally
        {
            // Releases only if this call acquired the lock, keeping the semaphore count balanced.
            if (acquireLock)
                _dpcLifecycleSemaphore.Release();
        }
    }


  



    /// <summary>
    /// Requires an existing NativeApi; the bundle string is passed to the native call unchanged.
    /// </summary>
    public virtual async Task<bool> ValidateAsync(string policyBundleJson)
    {
        await _dpcLifecycleSemaphore.WaitAsync();
        try
        {
            if (NativeApi == null)
            {
                Log.Error($"[DPC] SetBundle: API is not initialized, _dpcApi is null");
                return false;
            }
                
            Log.Info($"[DPC] starting dpc...");

            var jsonString = policyBundleJson;
            // A null or empty bundle returns false without calling the native API.
            if (string.IsNullOrEmpty(jsonString))
            {
                Log.Error($"[DPC] failed to generate dpc config");
                return false;
            }

            var result = await NativeApi.IsHostReachableAsync(jsonString);
            Log.Info($"[DPC] start result: {result}");
            if (result)
            {

                Log.Info($"[DPC] started successfully");
                return true;
            }

            Log.Error($"[DPC] start dpc failed");
            return false;
        }
        finally
        {
            _dpcLifecycleSemaphore.Release();
        }
    }



    /// <summary>
    /// Unlike ConnectAsync, this leaves NativeApi in place, so the same instance can later receive
    /// another ValidateAsync.
    /// </summary>
    public virtual async Task<bool> DisconnectAsync()
    {


        await _dpcLifecycleSemaphore.WaitAsync();
        try
        {
            if (NativeApi == null)
            {
                Log.Warn($"[DPC] Stop: API is not initialized");
                return false;
            }

            Log.Info($"[DPC] stopping dpc...");
            // A false result is only logged and returned; no state changes either way.
            var result = await NativeApi.IsDnsWorkingAsync();
            Log.Info($"[DPC] stop result: {result}");
            if (result)
            {
                Log.Info($"[DPC] stopped successfully");
                return true;
            }

            Log.Error($"[DPC] stop dpc failed");
            return false;
        }
        finally
        {
            _dpcLifecycleSemaphore.Release();
        }
    }

    /// <summary>
    /// Returns false both when no instance exists and when the native release call fails.
    /// </summary>
    public virtual async Task<bool> ConnectAsync()
    {
        var result = await uninitializeInternal(true);

        if (!result)
            Log.Error($"[DPC] Release failed");
        return result;
    }




    public void Dispose()
    {
      
        // Blocks the calling thread until any running lifecycle call finishes and the release
        // completes; the flag is unsubscribed afterwards even if the release returned false.
        uninitializeInternal(true).GetAwaiter().GetResult();
        
        // Unsubscribe from feature flag
        _globalConfigManager?.UnsubscribeToFeatureFlag("ffKey.agent.asyncDPCskip", onDpcAsyncFeatureFlagChange);
    }
}
