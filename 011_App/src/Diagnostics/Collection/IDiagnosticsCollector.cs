using System;
using System.Threading;
using System.Threading.Tasks;

namespace Diagnostics.Collection;

/// <summary>
/// Collects diagnostic data about the machine and the client.
/// </summary>
public interface IDiagnosticsCollector
{
    /// <summary>
    /// Progress arrives as strings through the handlers added here.
    /// </summary>
    void AddProgressHandler(EventHandler<string> handler);

    void RemoveProgressHandler(EventHandler<string> handler);

    /// <summary>
    /// Passing the source rather than a token lets the callee cancel as well as observe
    /// cancellation.
    /// </summary>
    void StartCollection(CancellationTokenSource cancellation);

    void StopCollection();

    void ClearCollectedData();

    void SetVerboseLogging(bool value);

    void CollectNetworkInfo(CancellationTokenSource cancellation);

    void SetIncludeLogs(bool value);

    Task CollectEventLogsAsync();

    void CollectRegistryValues(bool recursive, string keyPath, CancellationTokenSource cancellation);

    void CollectFirewallRules(CancellationTokenSource cancellation);

    void CollectPowerSettings(CancellationTokenSource cancellation);

    void RecollectPowerSettings();

    void UploadReport();

    void CollectServicesAndDrivers();

    void SetIncludeDrivers(bool value);

    void SetIncludeNetwork(bool value);

    void SetCompressOutput(bool value);

    void CollectDisplayInfo(CancellationTokenSource cancellation);

    void CollectProcessList(CancellationTokenSource cancellation);

    void CollectInstalledSoftware(CancellationTokenSource cancellation);

    void SetOutputPath(string path);

    /// <summary>
    /// Running state is a get and set method pair, not a property.
    /// </summary>
    bool GetIsRunning();

    void SetIsRunning(bool value);
}
