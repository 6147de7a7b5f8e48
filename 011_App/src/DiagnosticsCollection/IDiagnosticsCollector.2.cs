using System;
using System.Threading;
using System.Threading.Tasks;

namespace DiagnosticsCollection;

/// <summary>
/// Collects diagnostic data; the steps that take a token source can be cancelled part way through.
/// </summary>
public interface IDiagnosticsCollector
{
    void AddProgressHandler(EventHandler<string> handler);
    void RemoveProgressHandler(EventHandler<string> handler);
    void CollectEventLogs(CancellationTokenSource ct);
    void CollectSystemInfo();
    void CollectNetworkState();
    void SetVerbose(bool collectMemory);
    void CollectDriverInfo(CancellationTokenSource ct);
    void SetEnabled(bool collectMemory);
    Task RunDiagnosticsAsync();
    /// <summary>
    /// The comment text is passed along with the collected file.
    /// </summary>
    void CollectFile(bool collectMemory, string comment, CancellationTokenSource ct);
    void CollectRegistry(CancellationTokenSource ct);
    void CollectPowerSettings(CancellationTokenSource ct);
    void ClearCache();
    void FlushLogs();
    void CollectServicesAndDrivers();
    void ApplyFilter(bool collectMemory);
    void ApplyOption(bool collectMemory);
    void ApplyLimit(bool collectMemory);
    void CollectCrashDumps(CancellationTokenSource ct);
    void CollectNetworkAdapters(CancellationTokenSource ct);
    void CollectFirewallRules(CancellationTokenSource ct);
    void ExportReport(string data);
    /// <summary>
    /// IsCollecting and SetCollecting keep a shared flag so that two collections do not overlap.
    /// </summary>
    bool IsCollecting();
    void SetCollecting(bool value);
}
