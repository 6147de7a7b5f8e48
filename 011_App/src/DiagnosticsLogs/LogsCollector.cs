/*
 * Gathers diagnostic material into one output directory: it copies application, service and engine
 * logs, runs platform commands (gpresult, ipconfig, ping, wmic, PowerShell) and saves their
 * output, exports event logs, probes TCP ports and runs a speed test. The output path comes from
 * the injected file-operations wrapper on every access, so SetOutputPath affects every later step.
 * StartCollection rewrites the summary file, while StopCollection and CollectServiceLogsAsync
 * append to it, so StartCollection has to run first or its rewrite drops their entries. Steps that
 * take a CancellationTokenSource check it between units of work rather than aborting work already
 * in progress. Status messages are always logged but reach subscribers only while IsRunning is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics.Collection;
using NetworkChecks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Network.Adapter;
using DorlaTor.Core.Storage;
using SpeedTest;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace DiagnosticsLogs
{
    /// <summary>
    /// Each public step sends one status message and writes its own files under OutputDirectory.
    /// Steps that run an external command write their output file only when
    /// ProcessExtensions.TryExecute returns true, so a failed command leaves no file.
    /// </summary>
    public class LogsCollector : IDiagnosticsCollector
    {
        /// <summary>
        /// Static, so all instances share it; SendStatusMessage uses it to log every status
        /// message, whether or not anyone is subscribed.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the output path, folder and file names, the user profile directory, folder
        /// creation and the log-copy helper used by several steps.
        /// </summary>
        private readonly DiagnosticCollectorBase _fileOperationsWrapper;
        private readonly IServiceConfigSvc _serviceConfigSvc;
        private readonly INetworkChecker _networkChecker;
        public event EventHandler<string> OnSendStatusMessage;
        /// <summary>
        /// Read from the wrapper on every use rather than cached, so a path set later through
        /// SetOutputPath applies to every step that runs after it.
        /// </summary>
        public string OutputDirectory => _fileOperationsWrapper.GetLogPath();
        /// <summary>
        /// Gates OnSendStatusMessage in SendStatusMessage; while false, status text goes only to
        /// the log.
        /// </summary>
        public bool IsRunning { get; set; }
        public void AddProgressHandler(EventHandler<string> handler) => OnSendStatusMessage += handler;
        public void RemoveProgressHandler(EventHandler<string> handler) => OnSendStatusMessage -= handler;
        public bool GetIsRunning() => IsRunning;
        public void SetIsRunning(bool value) => IsRunning = value;
        /// <summary>
        /// Runs the same Application event-log export as CopyApplicationEvents.
        /// </summary>
        public void RecollectPowerSettings() => CopyApplicationEvents();

        public LogsCollector(DiagnosticCollectorBase fileOperationsWrapper, IServiceConfigSvc serviceConfigSvc, INetworkChecker networkChecker)
        {
            _fileOperationsWrapper = fileOperationsWrapper;
            _serviceConfigSvc = serviceConfigSvc;
            _networkChecker = networkChecker;
        }

        /// <summary>
        /// Handles each app-log subfolder in turn: it gathers that folder's log files, creates a
        /// matching backup folder and copies the files into it. The list of copied files is shared
        /// by all iterations, so the summary grows as each folder finishes.
        /// </summary>
        public void StartCollection(CancellationTokenSource cts)
        {
            SendStatusMessage("LogsCollection_AppLogs");

            var appLogsSubfoldersWithPath = _fileOperationsWrapper.GetAppLogsSubfolders();
            List<string> files = new List<string>();

            foreach (var (folderName, folderPath) in appLogsSubfoldersWithPath)
            {
                // For example, subfolder "Main" goes to OutputDirectory\<backup folder name>\Main.
                string logBackupFolderPath = Path.Combine(OutputDirectory, _fileOperationsWrapper.GetLogBackupFolderName(), folderName);
                // Materialised as a list so the legacy files can be appended to it below.
                IList<string> userLogFilesPath = GetUserLogFiles(folderPath).ToList();

                // Include legacy update logs
                var legacyUpdateFolder = DorlaTorProcess.GetUserUpdateFolder(_fileOperationsWrapper.UserProfileDir);
                if (legacyUpdateFolder != null && Directory.Exists(legacyUpdateFolder))
                {
                    userLogFilesPath = userLogFilesPath.AppendRange(Directory.GetFiles(legacyUpdateFolder, "*.log"));
                }

                // Returns from the whole method, not just this iteration, so the remaining
                // subfolders are skipped and the summary keeps what earlier iterations wrote.
                if (!_fileOperationsWrapper.CreateFolderIfNotExists(logBackupFolderPath)) return;

                // CopyAppLogs gets the shared files list and the cancellation source; this loop
                // itself never checks for cancellation.
                _fileOperationsWrapper.CopyAppLogs(userLogFilesPath, logBackupFolderPath, files, cts);
                // The summary file is rewritten with the files copied so far, for this and the
                // earlier subfolders.
                File.WriteAllText(Path.Combine(OutputDirectory, _fileOperationsWrapper.GetSummaryFileName()), string.Join(Environment.NewLine, files));
            }
        }

        /// <summary>
        /// Copies service dump files into the service-logs folder and appends their names to the
        /// summary file. Nothing is copied if that folder can't be created.
        /// </summary>
        public void StopCollection()
        {
            SendStatusMessage("Collecting service dump files...");
            var serviceLogsFolderPath = Path.Combine(OutputDirectory, _fileOperationsWrapper.GetServiceLogsFolderName());
            if (!_fileOperationsWrapper.CreateFolderIfNotExists(serviceLogsFolderPath)) return;
            var copyDumpFilesTask = _serviceConfigSvc.CopyServiceDumpFiles(serviceLogsFolderPath);

            // GetAwaiter().GetResult() blocks until the copy finishes and rethrows its exception
            // directly rather than wrapped in an AggregateException.
            File.AppendAllText(Path.Combine(OutputDirectory, _fileOperationsWrapper.GetSummaryFileName()), string.Join(Environment.NewLine, copyDumpFilesTask.GetAwaiter().GetResult()));
        }

        public void ClearCollectedData()
        {
            // Runs the service-log copy synchronously by blocking on CollectServiceLogsAsync.
            CollectServiceLogsAsync().GetAwaiter().GetResult();
        }

        public async Task CollectServiceLogsAsync()
        {
            var backupFolderPath = Path.Combine(OutputDirectory, _fileOperationsWrapper.GetLogBackupFolderName());
            SendStatusMessage("LogsCollection_ServiceLogs");
            // Service logs go into a "service" folder under the log backup folder, next to the
            // per-subfolder app-log backups from StartCollection.
            string[] copiedLogFiles = await _serviceConfigSvc.CopyServiceLogs(Path.Combine(backupFolderPath, "service"));

            // Appends rather than rewrites, so the summary keeps the entries written by
            // StartCollection.
            File.AppendAllText(Path.Combine(OutputDirectory, _fileOperationsWrapper.GetSummaryFileName()), string.Join(Environment.NewLine, copiedLogFiles));
        }

        /// <summary>
        /// Runs gpresult in verbose mode for the current Windows identity and saves the output as
        /// group_policies.txt. The identity name is passed as a SecureString argument.
        /// </summary>
        public void SetVerboseLogging(bool useVerboseOutput)
        {
            SendStatusMessage("LogsCollection_GroupPolicy");

            ProcessExecutionDetails details = default;
            if (ProcessExtensions.TryExecute("gpresult", new object[] { "/user", new SecureString(WindowsIdentity.GetCurrent().Name, SecureString.ObfuscationMode.MyUserAndMachine, true, ""), "/v" }, ref details, null, false, true, null, true, int.MaxValue, 1, useVerboseOutput))
            {
                FileHelper.WriteAllText(Path.Combine(OutputDirectory, "group_policies.txt"), details.Output);
            }
        }

        /// <summary>
        /// Records the current identity in whoami.txt, then copies each .conf file from the top
        /// level of the user profile directory into the output directory under its own name.
        /// </summary>
        public void CollectNetworkInfo(CancellationTokenSource cts)
        {
            SendStatusMessage("LogsCollection_AppSettings");
            File.WriteAllText(Path.Combine(OutputDirectory, "whoami.txt"), WindowsIdentity.GetCurrent().Name);
            // Directory.GetFiles is outside the try block and lists only the top level, so a
            // missing profile directory throws to the caller instead of being logged.
            var settingsFiles = Directory.GetFiles(_fileOperationsWrapper.UserProfileDir);

            // One failed copy ends the whole loop; later .conf files are skipped and only a
            // warning is logged.
            try
            {
                foreach (var file in settingsFiles)
                {
                    if (cts.IsCancellationRequested) return;
                    // The match ignores case, so "Client.CONF" is copied as well.
                    if (file.EndsWith(".conf", StringComparison.OrdinalIgnoreCase))
                    {
                        string destPath = Path.Combine(OutputDirectory, Path.GetFileName(file));
                        FileHelper.SharedFileCopy(file, destPath);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, $"Couldn't copy settings file: {exception.Message}");
            }
        }

        /// <summary>
        /// Saves the output of "ipconfig /all" as ipconfig.txt.
        /// </summary>
        public void SetIncludeLogs(bool useVerboseOutput)
        {
            SendStatusMessage("LogsCollection_IpConfig");

            ProcessExecutionDetails details = default;
            if (ProcessExtensions.TryExecute("ipconfig", new object[] { "/all" }, ref details, null, false, true, null, true, int.MaxValue, 1, useVerboseOutput))
            {
                string destPath = Path.Combine(OutputDirectory, "ipconfig.txt");
                FileHelper.WriteAllText(destPath, details.Output);
            }
        }

        /// <summary>
        /// Has the network checker write the network state, including routes, to the routes file;
        /// true is passed as its first argument.
        /// </summary>
        public async Task CollectEventLogsAsync()
        {
            SendStatusMessage("LogsCollection_Routes");
            await _networkChecker.LogNetworkStateAsync(true, Path.Combine(OutputDirectory, _fileOperationsWrapper.GetRoutesFileName()));
        }

        /// <summary>
        /// Pings the fixed host first and then a host built from the server argument. Each output
        /// goes to its own ping-*.txt file, and cancellation is checked between the two pings.
        /// </summary>
        public void CollectRegistryValues(bool useVerboseExecutionDetails, string server, CancellationTokenSource cts)
        {
            SendStatusMessage("Ping www.vendor.example...");

            ProcessExecutionDetails details = default;
            // The same details variable is passed by ref to both pings, so the second call
            // overwrites the first call's result after that output has been saved.
            if (ProcessExtensions.TryExecute("ping", new object[] { "www.vendor.example" }, ref details, null, false, true, null, true, int.MaxValue, 1, useVerboseExecutionDetails))
            {
                string destPath = Path.Combine(OutputDirectory, "ping-vendor.example.txt");
                FileHelper.WriteAllText(destPath, details.Output);
            }

            if (cts.IsCancellationRequested)
                return;

            // The first ping has already run by now. The built name must be a valid DNS host name:
            // server "eu1" passes, while a value that can't form one is rejected before it reaches
            // the command line or the file name.
            if (Uri.CheckHostName($"{server}.vendor.example") != UriHostNameType.Dns)
            {
                _logger.Warn("Skipping ping of an invalid server name");
                return;
            }

            SendStatusMessage($"Ping {server}.vendor.example...");

            if (ProcessExtensions.TryExecute("ping", new object[] { $"{server}.vendor.example" }, ref details, null, false, true, null, true, int.MaxValue, 1, useVerboseExecutionDetails))
            {
                string destPath = Path.Combine(OutputDirectory, $"ping-{server}.vendor.example.txt");
                FileHelper.WriteAllText(destPath, details.Output);
            }
        }

        /// <summary>
        /// Appends every probe result to the shared ncat.txt: the fixed host on 443, the fixed
        /// address on 1195 and 8443, then the two configured endpoints, each preceded by its
        /// disclaimer when there is one. Cancellation is checked between groups.
        /// </summary>
        public void CollectFirewallRules(CancellationTokenSource cts)
        {
            SendStatusMessage("LogsCollection_TcpPorts");
            var commonOutputPath = Path.Combine(OutputDirectory, "ncat.txt");
            AppendPortChecks(commonOutputPath, "sdp.vendor.example", new[] { 443 }, cts);
            if (cts.IsCancellationRequested) return;

            AppendPortChecks(commonOutputPath, "203.0.113.10", new[] { 1195, 8443 }, cts);
            if (cts.IsCancellationRequested) return;

            // sdpv2 endpoint from one snapshot of the configured address and its state.
            var (sdpv2Host, sdpv2Port, sdpv2Disclaimer) = CaptureSdpv2Endpoint();
            AppendPortChecks(commonOutputPath, sdpv2Host, new[] { sdpv2Port }, cts, sdpv2Disclaimer);
            if (cts.IsCancellationRequested) return;

            // yarkon-events endpoint from one snapshot of the configured address and its
            // state, falling back to the default service if no usable URL is available.
            var (yarkonHost, yarkonPort, yarkonDisclaimer) = CaptureYarkonEndpoint();
            AppendPortChecks(commonOutputPath, yarkonHost, new[] { yarkonPort }, cts, yarkonDisclaimer);
        }

        /// <summary>
        /// Snapshots the sdpv2 address together with its configuration state, so that the
        /// endpoint and its disclaimer come from one read. Without an address the legacy
        /// default is probed with a disclaimer.
        /// </summary>
        static (string, int, string) CaptureSdpv2Endpoint()
        {
            // Unlike CaptureYarkonEndpoint, the address string is used whole as the host, and the
            // port is always 443.
            var (state, url) = ConfigurationManager.SnapshotConfigurationState(@"SdpV2.Address");
            if (string.IsNullOrEmpty(url))
            {
                return ("sdpv2-agent-ws.vendor.example", 443, "--- no address loaded: probing the legacy default, which this agent may never contact ---");
            }

            return (url, 443, DescribeEndpointTrust(state));
        }

        /// <summary>
        /// Describes the trust with which an endpoint snapshot was taken. A loaded
        /// configuration carries no disclaimer; every other state is reported with one.
        /// </summary>
        static string DescribeEndpointTrust(ConfigurationManager.ConfigurationState state)
        {
            // Loaded gives null, which makes AppendPortChecks write no disclaimer line. NotLoaded
            // and any other unlisted state share one text; NeverLoaded has its own.
            switch (state)
            {
                case ConfigurationManager.ConfigurationState.Loaded:
                    return null;
                case ConfigurationManager.ConfigurationState.NotLoaded:
                    return "--- environment not loaded: probing the address the agent retained, tenant unconfirmed ---";
                case ConfigurationManager.ConfigurationState.NeverLoaded:
                    return "--- environment never loaded: probing a placeholder address, no tenant was ever configured ---";
                default:
                    return "--- environment not loaded: probing the address the agent retained, tenant unconfirmed ---";
            }
        }

        /// <summary>
        /// Snapshots the yarkon-events address together with its configuration state and
        /// reads host and port from that one snapshot, falling back to the legacy default
        /// when no usable address is available.
        /// </summary>
        static (string, int, string) CaptureYarkonEndpoint()
        {
            var (state, url) = ConfigurationManager.SnapshotConfigurationState("Yarkon.Address");
            if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out var endpoint))
            {
                return (endpoint.Host, endpoint.Port, DescribeEndpointTrust(state));
            }

            return ("yarkon-events.vendor.example", 443, "--- no address loaded: probing the legacy default, which this agent may never contact ---");
        }

        /// <summary>
        /// Writes the disclaimer, if any, once before the ports, but only when not already
        /// cancelled. It then appends each port's result in order, stopping at the first
        /// cancellation check that fails. No separator is added between results, so the layout
        /// depends on what PortChecker.Check returns.
        /// </summary>
        private void AppendPortChecks(string outputFilepath, string server, int[] ports, CancellationTokenSource cts, string disclaimer = null)
        {
            if (disclaimer != null && !cts.IsCancellationRequested)
            {
                File.AppendAllText(outputFilepath, $"{disclaimer}{Environment.NewLine}", Encoding.UTF8);
            }

            foreach (var port in ports)
            {
                if (cts.IsCancellationRequested) return;
                File.AppendAllText(outputFilepath, PortChecker.Check(server, port, cts.Token), Encoding.UTF8);
            }
        }

        public void CollectPowerSettings(CancellationTokenSource cts)
        {
            // A cancelled run returns before the status message is sent.
            if (cts.IsCancellationRequested) return;
            SendStatusMessage("LogsCollection_PowerSettings");
            _serviceConfigSvc.CollectPowerSettings(OutputDirectory);
        }

        /// <summary>
        /// Exports the Application event log as Application.evtx.
        /// </summary>
        public void CopyApplicationEvents()
        {
            SendStatusMessage("LogsCollection_ApplicationEvents");
            ExportEventLog("Application");
        }

        /// <summary>
        /// Exports the System event log as System.evtx.
        /// </summary>
        public void UploadReport()
        {
            SendStatusMessage("LogsCollection_SystemEvents");
            ExportEventLog("System");
        }

        /// <summary>
        /// Exports the whole log to a scratch .evtx file first and then copies that file into the
        /// output directory.
        /// </summary>
        private void ExportEventLog(string logName)
        {
            string tempPath = ScratchFiles.GetTempFilePath(logName + ".evtx");

            try
            {
                // The query "*" selects every event in the log.
                EventLogSession.GlobalSession.ExportLog(logName, PathType.LogName, "*", tempPath);
            }
            catch (Exception ex)
            {
                // On export failure the scratch file is deleted and no .evtx is copied; the
                // exception is only logged.
                _logger.Warn(ex, $"Failed to export {logName} event log");
                ScratchFiles.DeleteScratchFile(tempPath);
                return;
            }

            ScratchFiles.TryCopyToolOutput(tempPath, Path.Combine(OutputDirectory, logName + ".evtx"));
        }

        /// <summary>
        /// The service does the collection and writes into OutputDirectory.
        /// </summary>
        public void CollectServicesAndDrivers()
        {
            SendStatusMessage("LogsCollection_ServicesAndDrivers");
            _serviceConfigSvc.CollectServicesAndDrivers(OutputDirectory);
        }

        /// <summary>
        /// Saves the output of "wmic qfe list brief" (the installed OS updates) as os_updates.txt.
        /// </summary>
        public void SetIncludeDrivers(bool useVerboseOutput)
        {
            SendStatusMessage("LogsCollection_OsUpdates");

            ProcessExecutionDetails details = default;
            if (ProcessExtensions.TryExecute("wmic", new object[] { "qfe", "list", "brief" }, ref details, null, false, true, null, true, int.MaxValue, 1, useVerboseOutput))
            {
                FileHelper.WriteAllText(Path.Combine(OutputDirectory, "os_updates.txt"), details.Output);
            }
        }

        /// <summary>
        /// Writes two process listings: processes_net.txt from the service, and processes.txt from
        /// PowerShell's Get-Process.
        /// </summary>
        public void SetIncludeNetwork(bool useVerboseOutput)
        {
            SendStatusMessage("LogsCollection_Processes");

            _serviceConfigSvc.DumpRunningProcesses(Path.Combine(OutputDirectory, "processes_net.txt"));

            ProcessExecutionDetails details = default;
            if (ProcessExtensions.TryExecute("powershell", new object[] { "Get-Process" }, ref details, null, false, true, null, true, int.MaxValue, 1, useVerboseOutput))
            {
                FileHelper.WriteAllText(Path.Combine(OutputDirectory, "processes.txt"), details.Output);
            }
        }

        /// <summary>
        /// Merges the entries from every path given by the log reader type into wireguardlog.txt,
        /// overwriting any earlier copy. It then runs bin\wg.exe with no arguments and saves its
        /// output as wg-status.txt.
        /// </summary>
        public void SetCompressOutput(bool useVerboseOutput)
        {
            SendStatusMessage("LogsCollection_WireGuardLogs");

            // All entries are read into memory before the file is opened, and the file keeps the
            // order of the locations.
            List<string> locations = WireGuardLogFile.GetLogFilePaths();

            List<string> logEntries = new List<string>();
            ProcessExecutionDetails details = default;

            foreach (var location in locations)
            {
                WireGuardLogFile logger = new WireGuardLogFile(location);

                logEntries.AddRange(logger.ReadEntries());
            }

            using (StreamWriter outputFile = new StreamWriter(Path.Combine(OutputDirectory, "wireguardlog.txt"), false))
            {
                foreach (var logEntry in logEntries)
                {
                    outputFile.WriteLine(logEntry);
                }
                outputFile.Close();
            }

            var binaryPath = DorlaTorProcess.GetAbsolutePath(@"bin\wg.exe");

            // The executable path comes from DorlaTorProcess.GetAbsolutePath, not from the current
            // directory.
            if (ProcessExtensions.TryExecute(binaryPath, new object[0], ref details, null, false, true, null, true, int.MaxValue, 1, useVerboseOutput))
            {
                FileHelper.WriteAllText(Path.Combine(OutputDirectory, "wg-status.txt"), details.Output);
            }
        }

        /// <summary>
        /// Copies every file from the engine logs directory into a folder of the same name in the
        /// output directory. Nothing is copied if that folder can't be created.
        /// </summary>
        public void CollectDisplayInfo(CancellationTokenSource cts)
        {
            var files = new List<string>();
            SendStatusMessage("LogsCollection_SecurityEngine");

            var securityEngineDestDir = Path.Combine(OutputDirectory, DorlaTorProcess.FireflyLogFolderName);
            if (!_fileOperationsWrapper.CreateFolderIfNotExists(securityEngineDestDir))
            {
                _logger.Error($"failed to create firefly folder");
                return;
            }

            var securityEngineLogsPath = DorlaTorProcess.GetFireflyLogsDirectory();

            var allFiles = DorlaTorProcess.GetAllFiles(securityEngineLogsPath);
            // The files list is local and is never added to the summary file.
            _fileOperationsWrapper.CopyAppLogs(allFiles, securityEngineDestDir, files, cts);
        }

        /// <summary>
        /// Copies every file from the common application-data logs directory into CommonAppDataLogs
        /// in the output directory. Nothing is copied if that folder can't be created.
        /// </summary>
        public void CollectProcessList(CancellationTokenSource cts)
        {
            var files = new List<string>();
            SendStatusMessage("LogsCollection_CommonAppDataLogs");

            var commonAppDataDestDir = Path.Combine(OutputDirectory, "CommonAppDataLogs");
            if (!_fileOperationsWrapper.CreateFolderIfNotExists(commonAppDataDestDir))
            {
                _logger.Error($"failed to create common app data logs folder");
                return;
            }
            var commonAppDataLogsPath = DorlaTorProcess.GetCommonAppLogsDirectory();

            var allFiles = DorlaTorProcess.GetAllFiles(commonAppDataLogsPath);
            // As in CollectDisplayInfo, the copied-file list is thrown away.
            _fileOperationsWrapper.CopyAppLogs(allFiles, commonAppDataDestDir, files, cts);
        }

        /// <summary>
        /// Runs three speed-test attempts into speedtest.txt. A failed attempt is logged and the
        /// next one still runs, and any lines the failed attempt already wrote stay in the file.
        /// </summary>
        public void CollectInstalledSoftware(CancellationTokenSource cts)
        {
            SendStatusMessage("LogsCollection_SpeedTest");

            if (cts.IsCancellationRequested)
                return;

            // Opened only after the first cancellation check, so a run cancelled before this point
            // leaves any earlier speedtest.txt unchanged. Otherwise the file is truncated.
            using var outputFile = new StreamWriter(Path.Combine(OutputDirectory, "speedtest.txt"), false, Encoding.UTF8);

            for (int it = 0; it < 3; it++)
            {
                if (cts.IsCancellationRequested) return;

                try
                {
                    RunSpeedTestAttempt(outputFile, it, cts);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Error running speedtest: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Measures the latency of the first five servers listed in the settings, picks the
        /// fastest, then measures download and upload speed against it. Each measurement has its
        /// own 30-second limit, linked to the caller's cancellation.
        /// </summary>
        protected void RunSpeedTestAttempt(StreamWriter outputFile, int attempt, CancellationTokenSource cts)
        {
            SendStatusMessage($"Speed test ({attempt + 1} of 3)...");

            outputFile.WriteLine($"Testing speed, attempt {attempt + 1} of 3:");
            outputFile.WriteLine("===================");

            var client = new SpeedTestClient();
            var settings = client.GetSettings();

            SendStatusMessage($"Speed test ({attempt + 1} of 3): selecting server...");

            // Take(5) keeps the order the settings list the servers in; no sorting happens before
            // the latency test.
            var servers = settings.Servers.Take(5).ToList();
            foreach (var server in servers)
            {
                if (cts.IsCancellationRequested) return;

                using var latencyCts = new CancellationTokenSource();
                using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(latencyCts.Token, cts.Token);
                latencyCts.CancelAfter(30000); // 30 seconds timeout

                try
                {
                    server.Latency = client.TestServerLatency(server, ct: combinedCts.Token);
                }
                catch (Exception)
                {
                    // Any failure, including a timeout or cancellation, sets the latency to
                    // int.MaxValue so that server sorts last.
                    server.Latency = int.MaxValue;
                }

                // The cast applies before the division, so this is integer division: a Distance of
                // 12345.6 becomes 12345, then 12.
                outputFile.WriteLine("Hosted by {0} ({1}/{2}), distance: {3}km, latency: {4}ms",
                    server.Sponsor, server.Name, server.Country, (int)server.Distance / 1000, server.Latency);
            }

            // OrderBy is stable, so among equal latencies the earlier server wins. An empty server
            // list makes First throw, and the caller logs that attempt as failed.
            var bestServer = servers.OrderBy(x => x.Latency).First();
            outputFile.WriteLine("Selected server: {0} ({1}/{2})", bestServer.Sponsor, bestServer.Name, bestServer.Country);

            using (var speedTestCts = new CancellationTokenSource())
            using (var speedCts = CancellationTokenSource.CreateLinkedTokenSource(speedTestCts.Token, cts.Token))
            {
                speedTestCts.CancelAfter(30000); // 30 seconds timeout

                // Download speed
                SendStatusMessage($"Speed test ({attempt + 1} of 3): download speed");
                var downloadSpeed = client.TestDownloadSpeed(bestServer, settings.Download.ThreadsPerUrl, ct: speedCts.Token);

                // Values above 1024 are divided by 1024 and labelled Mbps, for example 2048
                // becomes "2 Mbps"; 1024 and below stay in Kbps.
                if (downloadSpeed > 1024)
                    outputFile.WriteLine("Download speed: {0} Mbps", Math.Round((downloadSpeed / 1024), 2));
                else
                    outputFile.WriteLine("Download speed: {0} Kbps", Math.Round(downloadSpeed, 2));

                // Checks for cancellation between the download and upload measurements.
                if (cts.IsCancellationRequested) return;


                // The upload gets a fresh 30-second window instead of what is left of the
                // download's window.
                using (var uploadSpeedCts = new CancellationTokenSource())
                using (var uploadCts = CancellationTokenSource.CreateLinkedTokenSource(uploadSpeedCts.Token, cts.Token))
                {
                    uploadSpeedCts.CancelAfter(30000); // 30 seconds timeout

                    // Upload speed
                    SendStatusMessage($"Speed test ({attempt + 1} of 3): upload speed");
                    var uploadSpeed = client.TestUploadSpeed(bestServer, settings.Upload.ThreadsPerUrl, ct: uploadCts.Token);

                    if (uploadSpeed > 1024)
                        outputFile.WriteLine("Upload speed: {0} Mbps", Math.Round((uploadSpeed / 1024), 2));
                    else
                        outputFile.WriteLine("Upload speed: {0} Kbps", Math.Round(uploadSpeed, 2));

                    outputFile.WriteLine();
                }
            }
        }

        /// <summary>
        /// OutputDirectory reads this path back from the wrapper, so every step run after this call
        /// writes to the new location.
        /// </summary>
        public void SetOutputPath(string path)
        {
            _fileOperationsWrapper.SetLogPath(path);
        }

        /// <summary>
        /// Logs every message. The event fires only while IsRunning is true and at least one
        /// handler is attached.
        /// </summary>
        private void SendStatusMessage(string message)
        {
            _logger.Info("Logs collection status:" + message);

            if (IsRunning)
                OnSendStatusMessage?.Invoke(this, message);
        }

        /// <summary>
        /// A null or empty path gives an empty list and a warning. Otherwise it returns the files
        /// from the "log" subfolder of the given path.
        /// </summary>
        private static IList<string> GetUserLogFiles(string userProfilePath)
        {
            _logger.Info($"get user log files: {userProfilePath}");

            if (string.IsNullOrEmpty(userProfilePath))
            {
                _logger.Warn($"{nameof(userProfilePath)} is empty");
                return new List<string>();
            }

            return DorlaTorProcess.GetFiles(Path.Combine(userProfilePath, "log"));
        }
    }
}
