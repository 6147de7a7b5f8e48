using System.Collections.Generic;
using System.Threading;

namespace DiagnosticsBase
{
    /// <summary>
    /// The file side of the logs collection: where the collected logs go, the names of their
    /// folders and files, and the copying. DiagnosticsCollector implements it.
    /// </summary>
    public interface DiagnosticCollectorBase
    {
        string UserProfileDir { get; }

        string GetSummaryFileName();

        string GetLogBackupFolderName();

        string GetServiceLogsFolderName();

        string GetRoutesFileName();

        string GetLogPath();

        void SetLogPath(string directory);

        IEnumerable<(string username, string dir)> GetAppLogsSubfolders();

        bool CreateFolderIfNotExists(string dumpFileDir);

        void CopyAppLogs(IList<string> appLogFiles, string targetAppLogsDir, List<string> copiedAppLogFiles, CancellationTokenSource cts);
    }
}
