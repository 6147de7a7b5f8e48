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
    /// Progress arrives as strings through this event.
    /// </summary>
    event EventHandler<string> OnSendStatusMessage;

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

    void CopyApplicationEvents();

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
    /// While true, status messages reach the OnSendStatusMessage subscribers.
    /// </summary>
    bool IsRunning { get; set; }
}
