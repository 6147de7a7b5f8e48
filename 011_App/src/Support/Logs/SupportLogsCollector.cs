/*
 * Gathers diagnostic files and command outputs into a per-run temporary folder, packs them into a
 * password-protected zip, and then saves it locally, uploads it, or both, depending on a feature
 * flag. CollectLogs claims a single run under a lock, records the mode, request and current user,
 * and then awaits RunCollectionJobForAgent on a thread-pool thread. That job names the run, lets
 * the group policy gate filter the collectors from GetCollectorsDictionary, and runs them in turn,
 * checking the shared cancellation token between them. It then zips, saves or uploads, deletes the
 * working files, and reports the outcome. Per-run fields such as logsCollectionDir, zipPath,
 * _assetPath and _uploadStatus are set by the job and read by the collectors and the finishing
 * steps, so only one run may use them at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SupportTools;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiInterface;
using SpeedTest;
using SpeedTest.Models;
using Path = System.IO.Path;

namespace Support.Logs
{
    public class SupportLogsCollector : ILogsCollectionSvc
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by every collector as the cancel signal. A cancelled source cannot be reset, so
        /// StopCollectionJob replaces it after a cancel; otherwise the next run would stop at its
        /// first check.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private CallbackHolder<ISvcToUiCallbacks> _callbacks;
        /// <summary>
        /// Read only for its RequestId, which is used in FireFlyLogs-mode events and in the run's
        /// folder name.
        /// </summary>
        private CollectLogsRequest request;
        /// <summary>
        /// Set for each accepted run. Besides choosing branches in the job, it decides whether Log
        /// forwards status text to the UI and whether a completion callback is sent.
        /// </summary>
        private LogsCollectionMode _mode;
        /// <summary>
        /// Both paths are set at the start of each job. zipPath is the folder path plus ".zip", so
        /// the archive sits beside the folder it is built from, outside the folder that
        /// ZipCollectedFiles walks.
        /// </summary>
        private String logsCollectionDir;
        private String zipPath;
        /// <summary>
        /// Filled only by the metadata post in SupportTicket mode while the flag is off, and handed
        /// to the UI in the completion args.
        /// </summary>
        private string _ticketNumber;
        private TroubleshootingResponse _troubleshootingResponse;
        private IServiceConfigSvc _serviceConfigSvc;
        private readonly AppDirectoryProvider _dorlaTorProcess;
        /// <summary>
        /// Refreshed by each accepted CollectLogs call. It supplies the tenant id for the second
        /// ping, the user id for the folder name, and the fallback email for the metadata post.
        /// </summary>
        private UserProfile _userProfile;
        private readonly GlobalConfigManager _globalConfigManager;
        private readonly UserContext _deviceConfig;
        private readonly EventReporter _reportingService;
        /// <summary>
        /// Claimed under _runLock in CollectLogs. It is cleared by StopCollectionJob when a run
        /// ends, or by CollectLogs itself when setup throws.
        /// </summary>
        private bool _collecting;
        private readonly object _runLock = new object();
        /// <summary>
        /// Starts as Failed and is set by whichever outcome a run reaches. The finally block reads
        /// it to decide on the extra upload and reports it in the completion args.
        /// </summary>
        private LogCollectionCompletedStatus _uploadStatus = LogCollectionCompletedStatus.Failed;
        /// <summary>
        /// Base name shared by the folder and the zip. It is later replaced by the Documents copy
        /// path after a failed upload, or by a cancel marker.
        /// </summary>
        private string _assetPath = String.Empty;
        /// <summary>
        /// Refreshed at the start of each job. It decides which CollectorKind entries actually run.
        /// </summary>
        private GroupPolicyGate _groupPolicyGate = new GroupPolicyGate();

        [Obsolete("user IsExtensiveLoggingParam")]
        private bool IsCollectFirefoxLogs
        {
            // True only in FireFlyLogs mode. Every external command below passes this value as
            // runAsSystem, so in that mode they run with system rights.
            get { return _mode == LogsCollectionMode.FireFlyLogs; }
        }

        /// <summary>
        /// Updated from the service config event. It is read only when a run builds its collector
        /// list, so a change made mid-run affects the next run.
        /// </summary>
        private bool _isExtensiveLogsCollectionEnabled;
        /// <summary>
        /// The initial value is the one returned when the constructor subscribes to the flag. Later
        /// values arrive through OnLogsCollectionFlagChanged.
        /// </summary>
        private bool _logsCollectionFlagEnabled;

        /// <summary>
        /// Returns null when no holder or proxy is present. Every caller uses ?., so with no UI
        /// attached the notifications are simply skipped.
        /// </summary>
        public ISvcToUiCallbacks? GetCallbacks() => _callbacks?.Proxy;

        public bool GetFeatureFlagEnabled() => _logsCollectionFlagEnabled;

        private void SetFeatureFlagEnabled(bool enabled) => _logsCollectionFlagEnabled = enabled;

        public bool IsExtensiveLogsCollectionEnabled
        {
            get => _isExtensiveLogsCollectionEnabled;
            set => _isExtensiveLogsCollectionEnabled = value;
        }

        /// <summary>
        /// Starts with a fresh token and an empty ticket number. It reads the flag's current value
        /// through the same call that subscribes to its changes, and listens for the
        /// extensive-logging setting.
        /// </summary>
        public SupportLogsCollector(CallbackHolder<ISvcToUiCallbacks> callbacks, IServiceConfigSvc serviceConfigSvc,
            AppDirectoryProvider dorlaTorProcess, UserContext deviceConfig,
            EventReporter reportingService, GlobalConfigManager globalConfigManager)
        {
            cancellationTokenSource = new CancellationTokenSource();

            _ticketNumber = String.Empty;
            _serviceConfigSvc = serviceConfigSvc;
            _collecting = false;
            _callbacks = callbacks;
            _assetPath = String.Empty;
            _dorlaTorProcess = dorlaTorProcess;
            _deviceConfig = deviceConfig;
            _reportingService = reportingService;

            _globalConfigManager = globalConfigManager;
            _isExtensiveLogsCollectionEnabled = false;
            SetFeatureFlagEnabled(_globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.logscollection", OnLogsCollectionFlagChanged));
            _serviceConfigSvc.OnExtensiveLogsCollectionChanged += OnExtensiveLogsCollectionChanged;
        }

        /// <summary>
        /// Stores the new value and tells the UI. A running job reads the flag again at each
        /// decision point, so a change mid-run can change how that run finishes.
        /// </summary>
        private void OnLogsCollectionFlagChanged(bool enabled)
        {
            SetFeatureFlagEnabled(enabled);
            GetCallbacks()?.OnLogsCollectionFlagChanged(enabled);
        }

        /// <summary>
        /// Completes only after the whole job has finished, because it awaits Task.Run. The job
        /// handles its own errors, so only setup failures reach the caller.
        /// </summary>
        public async Task CollectLogs(CollectLogsArgs args)
        {
            // A second request while a run is active is dropped. A SupportTicket caller still gets
            // a Canceled completion, so it does not wait for a result that will not come. The check
            // and the claim are one step, so two requests cannot both start a run.
            bool accepted;
            lock (_runLock)
            {
                accepted = !_collecting;
                _collecting = true;
            }
            if (!accepted)
            {
                Log($"Starting log collection mode: {args.LogsMode} Ignored because already running in mode {_mode}");
                if (args.LogsMode == LogsCollectionMode.SupportTicket)
                {
                    GetCallbacks()?.OnLogsCollectionCompleted(new LogsCollectionCompletedArgs(
                        LogCollectionCompletedStatus.Canceled, "ignore collection", String.Empty, null));
                }

                return;
            }
            try
            {
                // The mode and request are overwritten only after the claim succeeds, so a
                // rejected request never alters the running job's state.
                _mode = args.LogsMode;
                request = args.LogsRequest;

                _userProfile = _dorlaTorProcess.GetCurrentUser();
                Log($"Starting log collection in mode {_mode}");
            }
            catch
            {
                // Releases the claim, for example when GetCurrentUser throws, so that later
                // requests are not refused forever.
                _collecting = false;
                throw;
            }
            // Moves the blocking work (synchronous waits on service calls, external processes,
            // speed tests) off the caller's thread.
            await Task.Run(RunCollectionJobForAgent);
        }

        /// <summary>
        /// Only signals the token. The job stops at its next check (between collectors, files,
        /// ports or speed-test steps), then does the cleanup and reports Canceled itself.
        /// </summary>
        public Task CancelLogsCollection()
        {
            if (_collecting)
            {
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
                
                Log("Cancelling...");
            }
            else
            {
                Log("not running ...");
            }

            return Task.CompletedTask;
        }

        private void Log(string message)
        {
            // Every status line goes to NLog with a fixed prefix. Only SupportTicket runs also
            // push it to the UI as progress text, based on the current _mode.
            _logger.Info("Logs collectin status:" + message);
            if (_mode == LogsCollectionMode.SupportTicket)
            {
                GetCallbacks()?.OnLogsCollectionStatus(message);
            }
        }

		/// <summary>
		/// Creates a collection of firefly logs.
		/// </summary>
		private void CollectFirefoxLogs()
		{
            List<String> files = new List<String>();
            Log("Collecting security engine logs..");
            // Creates a subfolder of the collection folder, named by DorlaTorProcess, for the
            // security engine logs. If it cannot be created, nothing is copied.
            string destFolder = Path.Combine(logsCollectionDir, DorlaTorProcess.FireflyLogFolderName);
            if (!CreateDirectory(destFolder))
            {
                _logger.Error("failed to create firefly folder");
                return;
            }

            var srcDir = DorlaTorProcess.GetFireflyLogsDirectory();
            List<String> srcFiles = DorlaTorProcess.GetAllFiles(srcDir);
            CopyFilesTo(srcFiles, destFolder, files);
		}

        private void CopyFilesTo(IList<string> srcFiles, string destFolder, List<String> files)
        {
            // Keeps only each source's file name, so same-named files from different folders map
            // to one destination path. Only successful copies are added to files. A failed copy is
            // logged and the loop goes on, while a cancel stops it before the next file.
            foreach (string srcFile in srcFiles)
            {
                if (cancellationTokenSource.IsCancellationRequested) { return; }

                try
                {
                    FileHelper.SharedFileCopy(srcFile, Path.Combine(destFolder, Path.GetFileName(srcFile)));
                    files.Add(srcFile);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Couldn't copy log file " + srcFile + ": " + ex.Message);
                }
            }
        }

        private bool CreateDirectory(String dirName)
        {
            try
            {
                // Succeeds when the folder already exists as well. On failures other than a
                // missing parent, the error text is written to copied_logs.txt in the collection
                // root, so the archive shows why a folder is absent.
                _ = Directory.CreateDirectory(dirName);
            }
            catch (DirectoryNotFoundException)
            {
                _logger.Error("Directory " + dirName + " not found");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "failed to create directory: " + ex.Message);
                File.WriteAllText(Path.Combine(logsCollectionDir, "copied_logs.txt"), ex.Message);
                return false;
            }

            return true;
        }

        private static IList<String> GetUserLogFiles(string userProfilePath)
        {
            _logger.Info("get user log files: " + userProfilePath);
            // An empty profile path gives an empty list instead of searching a relative "log"
            // folder.
            if (string.IsNullOrEmpty(userProfilePath))
            {
                _logger.Warn("userProfilePath is empty");
                return new List<String>();
            }

            return DorlaTorProcess.GetFiles(Path.Combine(userProfilePath, "log"));
        }

        /// <summary>
        /// Copies the user's application logs and update logs
        /// </summary>
		private void CollectApplicationLogs()
		{
            Log("Collecting application logs...");
            List<String> files = new List<string>();
            String logsDestFolder = Path.Combine(logsCollectionDir, "app_logs");
            // The user's "log" folder files come first, then any *.log files from the update
            // folder when that folder exists.
            IList<String> logFiles = GetUserLogFiles(_deviceConfig.UserProfileDir).ToList();
            var updateFolder = DorlaTorProcess.GetUserUpdateFolder(_deviceConfig.UserProfileDir);
            if (updateFolder is not null && Directory.Exists(updateFolder))
            {
                logFiles = logFiles.AppendRange(Directory.GetFiles(updateFolder, "*.log"));
            }

            if (!CreateDirectory(logsDestFolder))
                return;

            CopyFilesTo(logFiles, logsDestFolder, files);
            // WriteAllText replaces copied_logs.txt, while the service-log and dump-file
            // collectors append to it. This collector is listed first in GetCollectorsDictionary,
            // so its write comes before their appends.
            File.WriteAllText(
                Path.Combine(logsCollectionDir, "copied_logs.txt"),
                string.Join(Environment.NewLine, files));
        }

        /// <summary>
        /// Copies service dump files from crash.
        /// </summary>
        private void CollectServiceDumpFiles()
        {
            Log("Collecting service dump files...");
            string destFolder = Path.Combine(logsCollectionDir, "dump_files");
            if (!CreateDirectory(destFolder))
                return;

            // The service does the copy into destFolder and returns the copied paths. Blocking on
            // the task lets any error propagate to the job's catch, ending the run as Failed.
            var filePaths = _serviceConfigSvc.CopyServiceDumpFiles(destFolder).GetAwaiter().GetResult();

            File.AppendAllText(Path.Combine(logsCollectionDir, "copied_logs.txt"), string.Join(Environment.NewLine, filePaths));
        }

        private void CollectServiceLogs()
        {
            var appLogsDestDir = Path.Combine(logsCollectionDir, "app_logs");
            Log("Collecting service logs...");
            // Service logs go into a "service" subfolder of app_logs. The paths the service
            // returns are appended to copied_logs.txt.
            var filePaths = _serviceConfigSvc.CopyServiceLogs(Path.Combine(appLogsDestDir, "service")).GetAwaiter().GetResult();

            File.AppendAllText(Path.Combine(logsCollectionDir, "copied_logs.txt"), string.Join(Environment.NewLine, filePaths));
        }

        private void CollectGroupPolicies()
        {
			Log("Collecting group policies...");

			// Runs gpresult in verbose mode for the process's current Windows identity. The output
			// is saved only when TryExecute reports success.
			if (ProcessExtensions.TryExecute("gpresult",
				new object[] { "/user", new SecureString(WindowsIdentity.GetCurrent().Name, default(SecureString.ObfuscationMode), true, ""), "/v" },
				out var processExecutionDetaills, runAsSystem: IsCollectFirefoxLogs))
			{
                FileHelper.WriteAllText(Path.Combine(logsCollectionDir, "group_policies.txt"), processExecutionDetaills.Output);
			}
        }

        private void CollectApplicationSettings()
        {
            Log("Collecting application settings...");

            // Records which identity the collection ran as.
            File.WriteAllText(Path.Combine(logsCollectionDir, "whoami.txt"), WindowsIdentity.GetCurrent().Name);

            // Requires the provider to be a PathProvider, or the cast throws and the run fails.
            // Only top-level files are listed.
            string[] paths = Directory.GetFiles(((PathProvider)_dorlaTorProcess).GetAppDataDirectory());
            try
            {
                // Copies only .xml and .conf files into the collection root. The try surrounds the
                // whole loop, so one failed copy skips all the remaining files.
                foreach (string path in paths)
                {
                    if (cancellationTokenSource.IsCancellationRequested) { return; }

                    if (path.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase)
                        || path.EndsWith(".conf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        FileHelper.SharedFileCopy(path, Path.Combine(logsCollectionDir, Path.GetFileName(path)));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Couldn't copy settings file: " + ex.Message);
            }
        }

        private void CollectIpConfiguration()
        {
            Log("Collecting ip configuration...");

			// Saves the full ipconfig listing when the command succeeds.
			if (ProcessExtensions.TryExecute("ipconfig", new object[] { "/all" },
                out var processExecutionDetaills, runAsSystem: IsCollectFirefoxLogs))
			{
                FileHelper.WriteAllText(Path.Combine(logsCollectionDir, "ipconfig.txt"), processExecutionDetaills.Output);
            }
        }

        private void CollectRoutes()
        {
            Log("Collecting routes...");
            // Writes the routing table straight to routing_table.txt.
            WindowsRoutesCollector.Collect(true, Path.Combine(logsCollectionDir, "routing_table.txt"));
        }

        private void CollectPingDetails()
        {
            Log("Ping www.vendor.example...");

			// Pings a fixed host and then a tenant-specific host built from _userProfile.TenantId,
			// with a cancel check between them. Each output is saved only when its ping succeeds.
			if (ProcessExtensions.TryExecute("ping", new object[] { "www.vendor.example" },
                out var processExecutionDetaills, runAsSystem: IsCollectFirefoxLogs))
			{
                FileHelper.WriteAllText(Path.Combine(logsCollectionDir, "ping-vendor.example.txt"), processExecutionDetaills.Output);
            }

            if (cancellationTokenSource.IsCancellationRequested) { return; }

            Log($"Ping {_userProfile.TenantId}.vendor.example...");

			if (ProcessExtensions.TryExecute("ping", new object[] { _userProfile.TenantId + ".vendor.example" },
                out processExecutionDetaills, runAsSystem: IsCollectFirefoxLogs))
			{
                FileHelper.WriteAllText(Path.Combine(logsCollectionDir, $"ping-{_userProfile.TenantId}.vendor.example.txt"), processExecutionDetaills.Output);
            }
        }

        private void CheckTcpPorts()
        {
            // Both hosts append their results to the same ncat.txt, which starts empty because the
            // folder is new for each run.
            string filePath = Path.Combine(logsCollectionDir, "ncat.txt");
            Log("Checking TCP ports 5050, 1195, 8443...");
            CheckTcpPortArray(filePath, "sdp.vendor.example", new int[] { 5050 });
            if (cancellationTokenSource.IsCancellationRequested) { return; }
            CheckTcpPortArray(filePath, "203.0.113.10", new int[] { 1195, 8443 });
        }

        private void RunSpeedTest()
        {
            string filePath = Path.Combine(logsCollectionDir, "speedtest.txt");
            Log("Gathering 3 SpeedTests...");
            // Overwrites speedtest.txt. Each of the three attempts writes its own block.
            using (StreamWriter streamWriter = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                for (int i = 0; i < 3; i++)
                {
                    if (cancellationTokenSource.IsCancellationRequested) { return; }
                    try
                    {
                        // A failing attempt is logged and the next one still runs. A cancel
                        // returns before the next attempt, and the using block closes the writer.
                        RunSingleSpeedTest(streamWriter, i);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error running speedtest: " + ex.Message);
                    }
                }
            }
        }

        private void CollectPowerSettings()
        {
            // Checks for a cancel first, then lets the service write the power settings into the
            // collection folder.
            if (cancellationTokenSource.IsCancellationRequested) { return; }
            Log("Collecting power settings...");
            _serviceConfigSvc.CollectPowerSettings(logsCollectionDir);
        }

        private void CollectEventLogApplication()
        {
            Log("Exporting Application event logs...");

            // Exports the Application log to Application.evtx in the collection root. The result
            // is discarded, so a failed export only leaves the file out.
            _ = ProcessExtensions.TryExecute("wevtutil",
                new object[] { "export-log", "Application", new SecureString(logsCollectionDir + "\\Application.evtx", default(SecureString.ObfuscationMode), true, "") },
                out _, runAsSystem: IsCollectFirefoxLogs);
        }

        private void CollectEventLogSystem()
        {
            Log("Exporting System event logs...");

            // Same as the Application export, for the System log into System.evtx.
            _ = ProcessExtensions.TryExecute("wevtutil",
                new object[] { "export-log", "System", new SecureString(logsCollectionDir + "\\System.evtx", default(SecureString.ObfuscationMode), true, "") },
                out _, runAsSystem: IsCollectFirefoxLogs);
        }

        private void CollectServicesAndDrivers()
        {
            Log("Collecting services and drivers...");
            // Delegates to the service, which writes into the collection folder.
            _serviceConfigSvc.CollectServicesAndDrivers(logsCollectionDir);
        }

        private void CollectOsUpdate()
        {
            Log("Collecting os updates...");

			// Lists installed OS updates in brief form and saves them when the command succeeds.
			if (ProcessExtensions.TryExecute("wmic", new object[] { "qfe", "list", "brief" },
				out var processExecutionDetaills, runAsSystem: IsCollectFirefoxLogs))
			{
                FileHelper.WriteAllText(Path.Combine(logsCollectionDir, "os_updates.txt"), processExecutionDetaills.Output);
            }
        }

        private void CollectProcesses()
        {
            Log("Collecting processes...");
            // Produces two process lists: one written by the service, one from PowerShell's
            // Get-Process.
            _serviceConfigSvc.DumpRunningProcesses(Path.Combine(logsCollectionDir, "processes_net.txt"));

			if (ProcessExtensions.TryExecute("powershell", new object[] { "Get-Process" },
				out var processExecutionDetaills, runAsSystem: IsCollectFirefoxLogs))
			{
                FileHelper.WriteAllText(Path.Combine(logsCollectionDir, "processes.txt"), processExecutionDetaills.Output);
            }
        }

        private void CollectWireGuardLogs()
        {
            Log("Collecting WireGuard logs...");
            // Lines from every default location are joined in location order and written to
            // wireguardlog.txt, replacing any earlier file.
            var locations = WireGuardLogger.GetDefaultLocations();

            var logLines = new List<string>();
            foreach (var location in locations)
            {
                var wgLogger = new WireGuardLogger(location);
                logLines.AddRange(wgLogger.Read());
            }
            using StreamWriter writer = new(Path.Combine(logsCollectionDir, "wireguardlog.txt"), false);
            foreach (var line in logLines)
                writer.WriteLine(line);
            writer.Close();

            // Runs the bundled wg.exe with no arguments and saves its output as wg-status.txt when
            // it succeeds.
            if (ProcessExtensions.TryExecute(
                DorlaTorProcess.GetAbsolutePath("bin\\wg.exe"),
                new object[0],
                out var processExecutionDetaills,
                runAsSystem: IsCollectFirefoxLogs))
            {
                FileHelper.WriteAllText(Path.Combine(logsCollectionDir, "wg-status.txt"), processExecutionDetaills.Output);
            }
        }

        private void CheckTcpPortArray(string fileName, string hostname, int[] ports)
        {
            // One result per port is appended to the file, with a cancel check before each port.
            foreach (int port in ports)
            {
                if (cancellationTokenSource.IsCancellationRequested) { return; }
                File.AppendAllText(fileName, PortChecker.Check(hostname, port), Encoding.UTF8);
            }
        }

        private void RunSingleSpeedTest(StreamWriter streamWriter, int attemptNumber)
        {
            Log($"Speed test ({attemptNumber + 1} of 3)...");
            streamWriter.WriteLine($"Testing speed, attempt {attemptNumber + 1} of 3:");
            streamWriter.WriteLine("===================");

            var cl = new SpeedTestClient();
            var settings = cl.GetSettings();

            Log($"Speed test ({attemptNumber + 1} of 3): selecting server...");

            var timeout = 30000;
            // Uses the first five servers in the order the settings list gives them; nothing here
            // sorts them first.
            var bestServers = settings.Servers.Take(5).ToList();
            foreach (var server in bestServers)
            {
                if (cancellationTokenSource.IsCancellationRequested) { return; }
                using var timeoutScope = new CancellationTokenSource();
                using var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(timeoutScope.Token, cancellationTokenSource.Token);
                // Each latency test is limited to 30000 ms by its own timeout source.
                timeoutScope.CancelAfter(timeout);

                try
                {
                    server.Latency = cl.TestServerLatency(server, 3, timeoutScope.Token);
                }
                catch (Exception)
                {
                    // A failed or timed-out latency test gets int.MaxValue, so that server sorts
                    // last when one is chosen.
                    server.Latency = int.MaxValue;
                }

                // Distance is cast to int and divided by 1000 in integer math. For example,
                // 12345.6 becomes 12345 and is shown as 12km.
                streamWriter.WriteLine(
                    "Hosted by {0} ({1}/{2}), distance: {3}km, latency: {4}ms",
                    server.Sponsor, server.Name, server.Country, (int)server.Distance / 1000, server.Latency);
            }

            // OrderBy is stable, so if every test failed, the first listed server is chosen. An
            // empty server list makes First throw, and RunSpeedTest logs that attempt as an error.
            Server latestServer = bestServers.OrderBy(x => x.Latency).First();
            streamWriter.WriteLine("Selected server: {0} ({1}/{2})", latestServer.Sponsor, latestServer.Name, latestServer.Country);

            using var downloadCancellationToken = new CancellationTokenSource();
            // The download stops at 30000 ms or on a user cancel, whichever comes first.
            using var linkedDownloadCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(downloadCancellationToken.Token, cancellationTokenSource.Token);
            downloadCancellationToken.CancelAfter(timeout);

            Log($"Speed test ({attemptNumber + 1} of 3): download speed");
            var downLoadSpeeds = cl.TestDownloadSpeed(latestServer, settings.Download.ThreadsPerUrl, 2, linkedDownloadCancellationToken.Token);
            // The value is treated as Kbps. Above 1024 it is shown in Mbps, so 2560 prints as 2.5
            // Mbps, while 900 prints as 900 Kbps.
            if (downLoadSpeeds > 1024)
            {
                streamWriter.WriteLine("Download speed: {0} Mbps", Math.Round(downLoadSpeeds / 1024, 2));
            }
            else
            {
                streamWriter.WriteLine("Download speed: {0} Kbps", Math.Round(downLoadSpeeds, 2));
            }

            if (cancellationTokenSource.IsCancellationRequested) { return; }
            using var uploadScope = new CancellationTokenSource();
            using var linkedUploadScope = CancellationTokenSource.CreateLinkedTokenSource(uploadScope.Token, cancellationTokenSource.Token);
            // The upload gets the same 30000 ms limit and user cancel as the download, and is
            // formatted with the same 1024 threshold.
            uploadScope.CancelAfter(timeout);

            Log($"Speed test ({attemptNumber + 1} of 3): upload speed");
            double uploadSpeeds = cl.TestUploadSpeed(latestServer, settings.Upload.ThreadsPerUrl, 2, linkedUploadScope.Token);
            if (uploadSpeeds > 1024)
            {
                streamWriter.WriteLine("Upload speed: {0} Mbps", Math.Round(uploadSpeeds / 1024, 2));
            }
            else
            {
                streamWriter.WriteLine("Upload speed: {0} Kbps", Math.Round(uploadSpeeds, 2));
            }

            streamWriter.WriteLine();
        }

        /// <summary>
        /// Called at the end of every run from the finally block. Any copy meant to outlive the
        /// run, such as the local save or the upload, must happen before this call, because it
        /// deletes both the working folder and the zip.
        /// </summary>
        private void StopCollectionJob()
        {
            this._collecting = false;
            if (cancellationTokenSource.IsCancellationRequested)
            {
                // Replaced only when cancelled, so a normal run keeps using the same source.
                cancellationTokenSource = new CancellationTokenSource();
            }
            if (Directory.Exists(logsCollectionDir))
            {
                try
                {
                    Directory.Delete(logsCollectionDir, true);
                }
                catch (Exception) { }
            }
            if (File.Exists(zipPath))
            {
                try
                {
                    File.Delete(zipPath);
                }
                catch (Exception) { }
            }
        }

        private void CancelCollectionJob()
        {
            if (!_collecting)
            {
                return;
            }

            if (cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            cancellationTokenSource.Cancel();

            Log("Cancelling...");

        }

        private void LoadGroupPolicies()
        {
            // Refreshed before the collectors run, so each run uses the current policy.
            _groupPolicyGate.Refresh(CollectorKind.GroupPolicies);
        }

        private void IfActionEnabled(CollectorKind kind, Action action)
        {
            // Kinds that the gate disables are skipped silently; no status is logged for them.
            if (!_groupPolicyGate.IsEnabled(kind))
            {
                return;
            }

            action.Invoke();
        }

        private Dictionary<CollectorKind, Action> GetCollectorsDictionary()
        {
            // Built fresh for each run. The job enumerates this dictionary, which only ever has
            // entries added, so collectors run in the listed order. The FireFly entry is present
            // in every mode and is still filtered by the gate.
            var collectors = new Dictionary<CollectorKind, Action>
            {
                { CollectorKind.ApplicationLogs, CollectApplicationLogs },
                { CollectorKind.ServiceLogs, CollectServiceLogs },
                { CollectorKind.GroupPolicies, CollectGroupPolicies },
                { CollectorKind.AppSettings, CollectApplicationSettings },
                { CollectorKind.IpConfiguration, CollectIpConfiguration },
                { CollectorKind.Routes, CollectRoutes },
                { CollectorKind.PingDetails, CollectPingDetails },
                { CollectorKind.TcpPorts, CheckTcpPorts },
                { CollectorKind.PowerSettings, CollectPowerSettings },
                { CollectorKind.ApplicationEventLog, CollectEventLogApplication },
                { CollectorKind.SystemEventLog, CollectEventLogSystem },
                { CollectorKind.ServicesAndDrivers, CollectServicesAndDrivers },
                { CollectorKind.OsUpdates, CollectOsUpdate },
                { CollectorKind.Processes, CollectProcesses },
                { CollectorKind.WireguardLogs, CollectWireGuardLogs },
                { CollectorKind.FireFly, CollectFirefoxLogs }
            };

            if (_isExtensiveLogsCollectionEnabled)
            {
                // These two slow collectors are added last, so they run after everything else.
                // TryAdd does nothing if a key is already present.
                collectors.TryAdd(CollectorKind.ServiceDumpFiles, CollectServiceDumpFiles);
                collectors.TryAdd(CollectorKind.SpeedTest, RunSpeedTest);
            }

            return collectors;
        }

        private void ZipCollectedFiles(string password)
        {
            Log("Compressing collected files...");
            // The job passes its run timestamp string as the password. Level 9 is maximum
            // compression.
            using (ZipOutputStream s = new ZipOutputStream(File.Create(zipPath)))
            {
                s.SetLevel(9);
                byte[] buffer = new byte[4096];
                // Walks every file under the collection folder. The archive is written to zipPath,
                // outside that folder, so it is not included in itself.
                string[] filenames = Directory.GetFiles(logsCollectionDir, "*", SearchOption.AllDirectories);
                foreach (var file in filenames)
                {
                    // Relative entry names keep the subfolder layout, such as app_logs and
                    // dump_files, inside the archive. Each entry is marked encrypted with the
                    // password set just before it.
                    ZipEntry entry = new ZipEntry(Path.GetRelativePath(logsCollectionDir, file))
                    {
                        DateTime = DateTime.Now,
                        IsCrypted = true

                    };
                    s.Password = password;
                    s.PutNextEntry(entry);
                    using (var fs = File.OpenRead(file))
                    {
                        int sourceBytes;
                        do
                        {
                            // Copies in 4096-byte chunks until Read returns 0. The final
                            // zero-length Write adds nothing.
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            s.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                    s.CloseEntry();
                }
                s.Finish();
            }
        }

        private void RenameAndMoveZipFile(String zipPath, String temp_zipPath)
        {
            // Picks the first free name in the saved zip's folder: the fixed base name, then _1,
            // _2 and so on. For example, if the base name and _1 exist, _2 is used.
            String outerZipPath = Path.GetDirectoryName(zipPath) ?? String.Empty;

            string newInnerZipName = "CP_HarmonySASE_Logs.zip";
            string newInnerZipPath = Path.Combine(outerZipPath, newInnerZipName);
            int index = 1;
            while (File.Exists(newInnerZipPath))
            {
                newInnerZipName = $"{"CP_HarmonySASE_Logs"}_{index}.zip";
                newInnerZipPath = Path.Combine(outerZipPath, newInnerZipName);
                index++;
            }

            // After the wrapped archive is moved into place, the unwrapped saved copy is deleted,
            // so only the wrapped one remains in the folder.
            File.Move(temp_zipPath, newInnerZipPath);
            File.Delete(zipPath);
            _logger.Info("Outer ZIP has been renamed to: " + newInnerZipPath);
        }

        private void CreateOuterZipFile(String zipPath)
        {
            byte[] buffer = new byte[4096];
            // A missing input is logged and nothing is produced; the caller still goes on to mark
            // the run a Success.
            if (!File.Exists(zipPath))
            {
                _logger.Error($"The file {zipPath} does not exist.");
                return;
            }


            // Wraps the encrypted zip as a single unencrypted entry. Level 2 is enough here
            // because the inner archive is already compressed.
            string outerZipPath = zipPath + ".outer.zip";
            using (ZipOutputStream s = new ZipOutputStream(File.Create(outerZipPath)))
            {
                s.SetLevel(2);

                // Add the existing zip file to the new zip file
                var innerZipEntry = new ZipEntry(Path.GetFileName(zipPath))
                {
                    DateTime = DateTime.Now,
                    IsCrypted = false

                };
                s.PutNextEntry(innerZipEntry);

                using (var fs = File.OpenRead(zipPath))
                {
                    int sourceBytes;
                    do
                    {
                        sourceBytes = fs.Read(buffer, 0, buffer.Length);
                        s.Write(buffer, 0, sourceBytes);
                    } while (sourceBytes > 0);
                }
                s.CloseEntry();

                s.Finish();
            }

            RenameAndMoveZipFile( zipPath, outerZipPath);
        }

        private void AttempttoUploadFileToSftp()
        {
            Log("Uploading collected data...");

            try
            {
                // Uploads zipPath using a temp folder under app data. This is called directly when
                // the flag is off, and from the finally block after a local save when it is on.
                var tempPath = DorlaTorProcess.GetAppDataDirectory("Sftp_Temp");
                var sftpUploader = new Zenrora.CrossSolution.LogsUploader();
                sftpUploader.UploadToSftp(zipPath, tempPath);

                // The metadata post runs only for SupportTicket runs while the flag is off, and
                // only this branch sets Success; in other modes _uploadStatus is left unchanged.
                if (GetFeatureFlagEnabled() == false
                    && _mode == LogsCollectionMode.SupportTicket)
                {
                    Log("Post data to support for create a ticket");
                    var webApiTroubleshooting = new WebApiTroubleshooting();
                    var troubleshootingFileMeta = new TroubleshootingFileMeta()
                    {
                        Email = _deviceConfig.UserState?.Email ?? _userProfile.UserName,
                        Ticket = 0,
                        Tenant = _userProfile.TenantId,
                        FileName = Path.GetFileName(zipPath)
                    };
                    _troubleshootingResponse = webApiTroubleshooting.PostFileMeta(troubleshootingFileMeta);
                    var responseTxt = _troubleshootingResponse?.Body?.Message;
                    string? ticketId = null;
                    if (!string.IsNullOrEmpty(responseTxt))
                    {
                        // Takes the first "#" followed by digits, keeping the "#". For example, a
                        // message with "#123 opened" gives "#123"; with no match ticketId stays
                        // null.
                        var ticketLinkRegexp = new System.Text.RegularExpressions.Regex(@"#\d+");
                        if (ticketLinkRegexp.IsMatch(responseTxt))
                        {
                            ticketId = ticketLinkRegexp.Match(responseTxt).Value;
                        }
                    }
                    Log("Post logs to support, the ticket number is : " + ticketId);

                    _ticketNumber = ticketId;
                    _uploadStatus = LogCollectionCompletedStatus.Success;
                }
                // FireFlyLogs runs add the request id and a file name built from _assetPath to the
                // completion event; other modes send it bare.
                if (_mode == LogsCollectionMode.FireFlyLogs)
                {
                    _reportingService.Report(
                        ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_completed")
                            .WithContextParam("request_id", request?.RequestId)
                            .WithContextParam("file_name", "https://agent-logs.example/agent-log/" + _assetPath + ".zip")
                        );
                }
                else
                {
                    _reportingService.Report(
                        ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_completed")
                    );
                }
            }
            catch (HttpClientException ex)
            {
                String saveName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.GetFileName(zipPath));
                // With the flag off, the zip is copied to the user's Documents folder before
                // StopCollectionJob deletes it, and that path is reported as _assetPath. The
                // exception is rethrown either way so the caller records the failure.
                if (GetFeatureFlagEnabled() == false)
                {
                    _logger.Warn(ex, "Saving logs to disk, path " + saveName + ", ex:");

                    File.Copy(zipPath, saveName);

                    _assetPath = saveName;
                    _uploadStatus = LogCollectionCompletedStatus.Failed;

                }
                throw;
            }
        }

        private void RunCollectionJobForAgent()
        {
            _collecting = true;
            // The local-save folder under common application data. It is also passed in the
            // completion args even when nothing was saved there.
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Harmony SASE Logs");
            try
            {
            Log("Starting CollectionJob ...");

            if (_mode == LogsCollectionMode.FireFlyLogs)
            {
                _reportingService.Report(
                    ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_start")
                        .WithContextParam("request_id", request?.RequestId));
            }
            else
            {
                _reportingService.Report(
                    ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_start")
                    );
            }

            // A 14-digit local timestamp. It appears twice in the run name and also serves as the
            // zip password.
            var dateString = DateTime.Now.ToString("yyyyMMddHHmmss");
            // FireFlyLogs runs are tagged with the request id, and other modes with the timestamp.
            var jiraNumber = _mode == LogsCollectionMode.FireFlyLogs ? "JV" + request.RequestId : "Agent" + dateString;
            var tentId = _deviceConfig.TenantId;

            var hostName = GetHostName();

            // Hyphen-joined tenant, timestamp, user id, sanitized host name, run tag and
            // timestamp. This names both the working folder and the zip.
            _assetPath = $"{tentId}-{dateString}-{_userProfile.UserID}-{hostName}-{jiraNumber}-{dateString}";

            // The working folder lives under the app data Temp folder and zipPath sits beside it.
            // Both are deleted by StopCollectionJob.
            logsCollectionDir = Path.Combine(((PathProvider)_dorlaTorProcess).GetAppDataDirectory(), "Temp", _assetPath);
            zipPath = logsCollectionDir + ".zip";

            var collectors = GetCollectorsDictionary();
            LoadGroupPolicies();

                // Lowers the pool thread's priority so collection does not compete with
                // interactive work. The finally block restores it because the thread returns to
                // the pool.
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                Directory.CreateDirectory(logsCollectionDir);

                // A cancel is checked only after each collector returns. A collector that throws
                // leaves the loop and goes to the catch, skipping the remaining collectors, the
                // zip and any upload in the try.
                foreach (var collector in collectors)
                {
                    IfActionEnabled(collector.Key, collector.Value);
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                }

                // Zips even after a cancel. That archive is then discarded by StopCollectionJob.
                ZipCollectedFiles(dateString);
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    // A cancelled run gets a marker asset path and the Canceled status, which also
                    // makes the finally block skip the upload.
                    _assetPath = "Canceld";
                    _uploadStatus = LogCollectionCompletedStatus.Canceled;
                }
                else if (GetFeatureFlagEnabled())
                {
                    Directory.CreateDirectory(logPath);
                    var saveName = Path.Combine(logPath, _assetPath + ".zip");
                    _logger.Info("Saving logs to disk, path " + saveName);
                    // Overwrites any earlier save with the same name. The copy is then wrapped and
                    // renamed, and the upload follows in the finally block.
                    File.Copy(zipPath, saveName, true);
                    CreateOuterZipFile(saveName);
                    _uploadStatus = LogCollectionCompletedStatus.Success;
                }
                else
                {
                    // With the flag off this is the only upload. Its errors reach the catch below
                    // and mark the run Failed.
                    AttempttoUploadFileToSftp();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in log collection");
                // Any failure, from a collector, zipping, saving or the direct upload, becomes
                // Failed and is reported as a failure event. FireFlyLogs runs also include the
                // request id and _assetPath.
                _uploadStatus = LogCollectionCompletedStatus.Failed;
                if (_mode == LogsCollectionMode.FireFlyLogs)
                {
                    _reportingService.Report(
                        ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_failed")
                            .WithError(string.Empty, ex.Message)
                            .WithContextParam("request_id", request?.RequestId)
                            .WithContextParam("file_name", _assetPath));
                }
                else
                {
                    _reportingService.Report(
                        ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_failed")
                           .WithError(string.Empty, ex.Message)
                    );
                }

            }
            finally
            {
                // This upload runs after a success or a failure, but not after a cancel, as long
                // as the flag is on. Upload errors are only logged, so the cleanup and the
                // completion callback below always follow.
                if (GetFeatureFlagEnabled() && _uploadStatus != LogCollectionCompletedStatus.Canceled)
                {
                    try
                    {
                        AttempttoUploadFileToSftp();
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e, "Uploading the logs to S3 server is failed, ex:");
                    }
                }
                // Cleanup comes after the optional upload, which still needs zipPath, and before
                // the completion callback, so the UI is told only once the working files are gone.
                StopCollectionJob();
                Log($"Collecting log is done, mode:{_mode} status:{_uploadStatus}");
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
                // Only SupportTicket runs notify the UI, passing the status, asset path, ticket
                // number and local-save folder.
                if (_mode == LogsCollectionMode.SupportTicket)
                {
                    GetCallbacks()?.OnLogsCollectionCompleted(
                        new LogsCollectionCompletedArgs(_uploadStatus, _assetPath, _ticketNumber, logPath));
                }
            }
        }

        private string GetHostName()
        {
            string hostName;
            try
            {
                // Falls back to the device id when DNS cannot report a host name.
                hostName = System.Net.Dns.GetHostName();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Can't get hostname, will use DeviceId for filename");
                hostName = _deviceConfig.DeviceId;
            }

            // Replaces spaces with underscores and removes characters that are invalid in file
            // names by splitting on them and rejoining. For example, "a b/c" becomes "a_bc".
            hostName = hostName.Replace(" ", "_");
            hostName = String.Concat(hostName.Split(Path.GetInvalidFileNameChars()));
            return hostName;
        }
        
        private void OnExtensiveLogsCollectionChanged(object sender, bool enabled)
        {
            // Routed through the property. It takes effect when the next run builds its collector
            // list.
            IsExtensiveLogsCollectionEnabled = enabled;
        }
    }
}
