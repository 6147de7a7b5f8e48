/*
 * Declares a diagnostics collector with per-area collection methods, option setters, add and
 * remove methods for a string progress handler, a combined async run and file export. Several
 * collectors take a CancellationTokenSource rather than a token, so they can trigger cancellation
 * as well as observe it. Running state is exposed as a getter and setter pair rather than a
 * property.
 */
using System.Threading;
using System.Threading.Tasks;
using System;

namespace DiagnosticsCollection
{
    public interface IDiagnosticsCollector
    {
        void AddProgressListener(EventHandler<string> value);

        void RemoveProgressListener(EventHandler<string> value);

        void CollectDiskInfo(CancellationTokenSource token);

        void CollectNetworkInfo();

        void CollectEventLogs();

        void SetVerbose(bool value);

        void CollectHardwareInfo(CancellationTokenSource value);

        void SetIncludeHidden(bool enabled);

        Task CollectAllAsync();

        /// <summary>
        /// Unlike the other collectors, this one also takes a flag and a string that select or
        /// describe the section.
        /// </summary>
        void CollectSection(bool error, string value, CancellationTokenSource token);

        void CollectRegistryInfo(CancellationTokenSource token);

        void CollectPowerSettings(CancellationTokenSource token);

        void ClearResults();

        void ResetCollectors();

        void CollectServicesAndDrivers();

        void SetDebugMode(bool value);

        void SetPrettyPrint(bool value);

        void SetCompressed(bool value);

        void CollectProcessInfo(CancellationTokenSource value);

        void CollectUserInfo(CancellationTokenSource value);

        void CollectDriverInfo(CancellationTokenSource value);

        void ExportToFile(string version);

        bool GetIsRunning();

        void SetIsRunning(bool value);
    }
}
