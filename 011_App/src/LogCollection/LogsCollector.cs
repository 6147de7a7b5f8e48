/*
 * Gathers diagnostic material for one machine into the folder given by
 * LogsEnvironment.LogTempFolder: copied log, dump and settings files, output of system commands,
 * event log exports, port checks and speed tests. Each public method collects one kind of
 * artifact, and callers pick which to run and in what order. Every step first reports a status
 * through InvokeCollectMessage, which always logs and raises StatusChanged only while
 * StatusEnabled is true. The listing named by RelativeServiceLogsDumpFile is shared state:
 * CollectAppLogs overwrites it, while CollectServiceDumps and CollectServiceLogs append to it, so
 * CollectAppLogs has to run first or their entries are lost. Cancellation is checked only between
 * steps, through the CancellationTokenSource callers pass in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Storage;
using SpeedTest;
using SpeedTest.Models;

namespace LogCollection
{
    public class LogsCollector : CollectorBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies every target path (temp folder, relative subfolders, listing file) and does the
        /// per-file copying, so all output locations are set by this object.
        /// </summary>
        private readonly LogsEnvironment _dumpAdditionalLogsManager;
        private readonly IServiceConfigSvc _serviceConfigSvc;
        private readonly RouteCollector _routeCollector;

        /// <summary>
        /// Raised from InvokeCollectMessage only while EnableCollectMessages is true; handlers get
        /// either a key such as "LogsCollection_AppLogs" or literal text, depending on the caller.
        /// </summary>
        public event EventHandler<string> StatusChanged;
        /// <summary>
        /// Starts false, so until StatusEnabled is set, status messages go only to the log.
        /// </summary>
        private bool EnableCollectMessages;

        public void SetUserProfile(string logPath)
        {
            _dumpAdditionalLogsManager.InitIfRequired(logPath);
        }

        public string LogFolder
        {
            get { return _dumpAdditionalLogsManager.LogTempFolder; }
        }

        public bool StatusEnabled
        {
            get { return EnableCollectMessages; }
            set { EnableCollectMessages = value; }
        }

        public LogsCollector(LogsEnvironment pDumpAdditionalLogsManager
            , IServiceConfigSvc pServiceConfigSvc
            , RouteCollector pRouteCollector)
        {
            _dumpAdditionalLogsManager = pDumpAdditionalLogsManager;
            _serviceConfigSvc = pServiceConfigSvc;
            _routeCollector = pRouteCollector;
        }

        /// <summary>
        /// Copies each user profile's log files into RelativeLogsFolder\&lt;profile folder name&gt;
        /// under LogFolder and records the copied paths in the shared listing file.
        /// </summary>
        public void CollectAppLogs(CancellationTokenSource token)
        {
            InvokeCollectMessage("LogsCollection_AppLogs");

            // Declared outside the loop, so copy results from all profiles accumulate here and
            // each pass writes the full list so far.
            List<string> results = new List<string>();
            foreach (var (folderName, userProfilePath) in _dumpAdditionalLogsManager.GetUserProfiles())
            {
                var targetDirectory = Path.Combine(LogFolder, _dumpAdditionalLogsManager.RelativeLogsFolder, folderName);
                IList<string> logFiles = GetUserLogFiles(userProfilePath).ToList();

                // Built from UserProfileDir rather than the loop's profile path, so the same
                // update logs are added for every profile.
                var updateFolder = DorlaTorProcess.GetUserUpdateFolder(_dumpAdditionalLogsManager.UserProfileDir);
                if (updateFolder != null && Directory.Exists(updateFolder))
                {
                    logFiles = logFiles.AppendRange(Directory.GetFiles(updateFolder, "*.log"));
                }

                // A failed folder copy ends the whole method, so later profiles are skipped and no
                // listing is written for this pass.
                if (!_dumpAdditionalLogsManager.CopyDirToTemp(targetDirectory))
                {
                    return;
                }

                _dumpAdditionalLogsManager.CopyLogFiles(logFiles, targetDirectory, results, token);
                // WriteAllText rewrites the listing on each pass with the results of this and the
                // earlier profiles, and CollectServiceDumps and CollectServiceLogs append to it
                // later.
                File.WriteAllText(Path.Combine(LogFolder, _dumpAdditionalLogsManager.RelativeServiceLogsDumpFile), string.Join(Environment.NewLine, results));
            }
        }

        /// <summary>
        /// Copies the service dump files to the log folder.
        /// </summary>
        public void CollectServiceDumps()
        {
            InvokeCollectMessage("Collecting service dump files...");
            var path = Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, _dumpAdditionalLogsManager.RelativeServiceDumpFolder);
            if (!_dumpAdditionalLogsManager.CopyDirToTemp(path))
            {
                return;
            }

            // Blocks on the service call until it finishes; the returned file names are appended
            // to the listing that CollectAppLogs created.
            var files = _serviceConfigSvc.CopyServiceDumpFiles(path).GetAwaiter().GetResult();

            File.AppendAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, _dumpAdditionalLogsManager.RelativeServiceLogsDumpFile), string.Join(Environment.NewLine, files));
        }

        public void CollectServiceLogs()
        {
            // Synchronous wrapper that blocks the calling thread until the async collection
            // completes.
            CollectServiceLogsAsync().GetAwaiter().GetResult();
        }

        public async Task CollectServiceLogsAsync()
        {
            var dumpFilePath = Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, _dumpAdditionalLogsManager.RelativeLogsFolder);
            InvokeCollectMessage("LogsCollection_ServiceLogs");
            // Copy all service logs
            var files = await _serviceConfigSvc.CopyServiceLogs(Path.Combine(dumpFilePath, "service"));
            File.AppendAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, _dumpAdditionalLogsManager.RelativeServiceLogsDumpFile), string.Join(Environment.NewLine, files));
        }

        public void CollectGroupPolicy(bool elevated)
        {
            InvokeCollectMessage("LogsCollection_GroupPolicy");
            // Runs gpresult verbosely for the current Windows identity; the report file is written
            // only when TryExecute returns true, so a failed run leaves no file.
            if (ProcessExtensions.TryExecute("gpresult", new object[] { "/user", new SecureString(WindowsIdentity.GetCurrent().Name, SecureString.ObfuscationMode.None, true, ""), "/v" }, out var result, null, false, true, null, true, int.MaxValue, 1, elevated))
                FileHelper.WriteAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "group_policies.txt"), result.Output);
        }

        /// <summary>
        /// Copy AppSettings logs to the TempFolder
        /// </summary>
        /// <returns>None</returns>
        public void CollectAppSettings(CancellationTokenSource token)
        {
            InvokeCollectMessage("LogsCollection_AppSettings");
            // Written before any copying, so this file exists even if cancellation or a copy error
            // stops the loop below.
            File.WriteAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "whoami.txt"),
                WindowsIdentity.GetCurrent().Name);
            // Lists only the top level of the profile directory; subfolders are not searched.
            var allFiles = Directory.GetFiles(_dumpAdditionalLogsManager.UserProfileDir);
            try
            {
                // The try wraps the whole loop, so the first failed copy is logged and the
                // remaining files are skipped.
                foreach (var file in allFiles)
                {
                    if (token.IsCancellationRequested)
                        return;
                    // Case-insensitive suffix test, so "Settings.XML" and "app.CONF" are both
                    // copied under their own file names.
                    if (file.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".conf", StringComparison.InvariantCultureIgnoreCase))
                        FileHelper.SharedFileCopy(file, Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, Path.GetFileName(file)));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Couldn't copy settings file: " + ex.Message);
            }
        }

        public void CollectIpConfig(bool elevated)
        {
            InvokeCollectMessage("LogsCollection_IpConfig");
            if (ProcessExtensions.TryExecute("ipconfig", new object[] { "/all" }, out var result, null, false, true, null, true, int.MaxValue, 1, elevated))
                FileHelper.WriteAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "ipconfig.txt"), result.Output);
        }

        public async Task CollectRoutesAsync()
        {
            InvokeCollectMessage("LogsCollection_Routes");
            await _routeCollector.CollectRoutes(true, Path.Combine(_dumpAdditionalLogsManager.LogTempFolder,
                _dumpAdditionalLogsManager.RelativeRoutesDumpFolder));
        }

        /// <summary>
        /// Pings two hosts in turn, the second built from the workspace name, and saves each output
        /// to its own file when the command succeeds.
        /// </summary>
        public void PingHosts(bool elevated, string workspace, CancellationTokenSource token)
        {
            InvokeCollectMessage("Ping www.vendor.example...");
            if (ProcessExtensions.TryExecute("ping", new object[] { "www.vendor.example" }, out var result, null, false, true, null, true, int.MaxValue, 1, elevated))
                FileHelper.WriteAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "ping-vendor.example.txt"), result.Output);

            // Checked only between the two pings; a running ping is not interrupted.
            if (token.IsCancellationRequested)
            {
                return;
            }

            InvokeCollectMessage("Ping " + workspace + ".vendor.example...");
            if (ProcessExtensions.TryExecute("ping", new object[] { workspace + ".vendor.example" }, out result, null, false, true, null, true, int.MaxValue, 1, elevated))
                FileHelper.WriteAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "ping-" + workspace + ".vendor.example.txt"), result.Output);
        }

        public void CollectTcpPorts(CancellationTokenSource token)
        {
            InvokeCollectMessage("LogsCollection_TcpPorts");

            // Both checks append to the same ncat.txt, one PortChecker result per port, three
            // results in all when not cancelled.
            CheckPorts(
                Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "ncat.txt"),
                "sdp.vendor.example", new[] { 443 }, token);

            if (token.IsCancellationRequested)
            {
                return;
            }

            CheckPorts(
                Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "ncat.txt"),
                "203.0.113.10",
                new[] { 1195, 8443 },
                token);
        }

        public void CollectPowerSettings(CancellationTokenSource token)
        {
            // Checks cancellation before posting the status, so a cancelled run shows no
            // power-settings message.
            if (token.IsCancellationRequested) return;

            InvokeCollectMessage("LogsCollection_PowerSettings");
            _serviceConfigSvc.CollectPowerSettings(_dumpAdditionalLogsManager.LogTempFolder);
        }

        public void ExportApplicationEvents(bool elevated)
        {
            InvokeCollectMessage("LogsCollection_ApplicationEvents");
            // wevtutil writes the .evtx file itself; the result is discarded, so a failed export
            // leaves no trace apart from whatever TryExecute logs.
            ProcessExtensions.TryExecute("wevtutil", new object[] { "export-log", "Application", new SecureString(_dumpAdditionalLogsManager.LogTempFolder + "\\Application.evtx", SecureString.ObfuscationMode.None, true, "") }, out _, null, false, true, null, true, int.MaxValue, 1, elevated);
        }

        public void ExportSystemEvents(bool elevated)
        {
            InvokeCollectMessage("LogsCollection_SystemEvents");
            ProcessExtensions.TryExecute("wevtutil", new object[] { "export-log", "System", new SecureString(_dumpAdditionalLogsManager.LogTempFolder + "\\System.evtx", SecureString.ObfuscationMode.None, true, "") }, out _, null, false, true, null, true, int.MaxValue, 1, elevated);
        }

        public void CollectServicesAndDrivers()
        {
            InvokeCollectMessage("LogsCollection_ServicesAndDrivers");
            _serviceConfigSvc.CollectServicesAndDrivers(_dumpAdditionalLogsManager.LogTempFolder);
        }

        public void CollectOsUpdates(bool elevated)
        {
            InvokeCollectMessage("LogsCollection_OsUpdates");
            if (ProcessExtensions.TryExecute("wmic", new object[] { "qfe", "list", "brief" }, out var windowsUpdates, null, false, true, null, true, int.MaxValue, 1, elevated))
                FileHelper.WriteAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "os_updates.txt"), windowsUpdates.Output);
        }

        public void CollectProcesses(bool elevated)
        {
            InvokeCollectMessage("LogsCollection_Processes");
            // Two process listings are produced: one from the service into processes_net.txt and
            // one from PowerShell Get-Process into processes.txt.
            _serviceConfigSvc.DumpRunningProcesses(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "processes_net.txt"));
            if (ProcessExtensions.TryExecute("powershell", new object[] { "Get-Process" }, out var windowsProcesses, null, false, true, null, true, int.MaxValue, 1, elevated))
                FileHelper.WriteAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "processes.txt"), windowsProcesses.Output);
        }

        public void CollectWireGuardLogs(bool elevated)
        {
            InvokeCollectMessage("LogsCollection_WireGuardLogs");
            // Lines from all default locations are gathered in memory first, then written
            // together, one per line, in location order.
            var locations = WireGuardLogger.GetDefaultLocations();
            var wgLogFileContent = new List<string>();

            foreach (var wgLogLocation in locations)
            {
                var wgLogger = new WireGuardLogger(wgLogLocation);
                wgLogFileContent.AddRange(wgLogger.Read());
            }

            // append false overwrites any wireguardlog.txt from an earlier run.
            using (var writer = new StreamWriter(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "wireguardlog.txt"), false))
            {
                foreach (var line in wgLogFileContent)
                {
                    writer.WriteLine(line);
                }
                writer.Close();
            }

            // wg.exe is resolved relative to the application and run with no arguments; its output
            // is saved only when the command succeeds.
            if (ProcessExtensions.TryExecute(DorlaTorProcess.GetAbsolutePath("bin\\wg.exe"), new object[0], out var wireGuardStatus, null, false, true, null, true, int.MaxValue, 1, elevated))
                FileHelper.WriteAllText(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "wg-status.txt"), wireGuardStatus.Output);
        }

        public void CollectSecurityEngineLogs(CancellationTokenSource token)
        {
            List<string> results = new List<string>();

            InvokeCollectMessage("LogsCollection_SecurityEngine");

            var firefyLogsDirectory = Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, DorlaTorProcess.FireflyLogFolderName);
            // Creates the target folder first; if that fails, the error is logged and nothing is
            // copied.
            if (!_dumpAdditionalLogsManager.CopyDirToTemp(firefyLogsDirectory))
            {
                Logger.Error("failed to create firefly folder");
                return;
            }

            var logFiles = DorlaTorProcess.GetAllFiles(DorlaTorProcess.GetFireflyLogsDirectory());
            _dumpAdditionalLogsManager.CopyLogFiles(logFiles, firefyLogsDirectory, results, token);
        }

        /// <summary>
        /// Executes Speedtest v3 and saves the result in SpeedTest.txt
        /// </summary>
        /// <returns>None</returns>
        /// <remarks>perform 3 times speedtest</remarks>
        public void RunSpeedTests(CancellationTokenSource token)
        {
            InvokeCollectMessage("LogsCollection_SpeedTest");

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Opened once with append false, so all three attempts share one freshly truncated
            // speedtest.txt.
            using (StreamWriter sw = new StreamWriter(Path.Combine(_dumpAdditionalLogsManager.LogTempFolder, "speedtest.txt"), false, Encoding.UTF8))
            {
                for (int i = 0; i < 3; i++)
                {
                    // Returning here still disposes the writer, so earlier attempts stay flushed
                    // to the file.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Each attempt has its own try, so a failure in one attempt is logged and the
                    // loop moves on to the next.
                    try
                    {
                        RunSpeedTestAttempt(sw, i, token);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error running speedtest: " + ex.Message);
                    }
                }
            }
        }

        private void InvokeCollectMessage(string message)
        {
            Logger.Info("Logs collection status:" + message);

            if (EnableCollectMessages)
            {
                StatusChanged?.Invoke(this, message);
            }
        }

        /// <summary>
        /// Returns an empty list for a null or empty profile path; otherwise lists the profile's
        /// "log" subfolder through DorlaTorProcess.GetFiles.
        /// </summary>
        private static IList<string> GetUserLogFiles(string userProfilePath)
        {
            Logger.Info("get user log files: " + userProfilePath);

            if (string.IsNullOrEmpty(userProfilePath))
            {
                Logger.Warn("userProfilePath is empty");
                return new List<string>();
            }

            return DorlaTorProcess.GetFiles(Path.Combine(userProfilePath, "log"));
        }

        /// <summary>
        /// Appends one check result per port to filePath, in array order, and stops before the next
        /// port once cancellation is requested.
        /// </summary>
        private void CheckPorts(string filePath, string host, int[] ports, CancellationTokenSource token)
        {
            foreach (var port in ports)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // AppendAllText never truncates, so results from earlier runs remain in the file.
                File.AppendAllText(filePath, PortChecker.Check(host, port), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Speedtest v3 implementation
        /// </summary>
        /// <returns>None</returns>
        protected void RunSpeedTestAttempt(StreamWriter sw, int attempt, CancellationTokenSource token)
        {
            // attempt is zero-based and shown one-based: attempt 0 displays as "1 of 3".
            InvokeCollectMessage($"Speed test ({attempt + 1} of 3)...");

            sw.WriteLine($"Testing speed, attempt {attempt + 1} of 3:");
            sw.WriteLine("===================");

            SpeedTestClient client = new SpeedTestClient();
            Settings settings = client.GetSettings();

            InvokeCollectMessage($"Speed test ({attempt + 1} of 3): selecting server...");
            // Only the first five servers in the order returned by the settings are probed.
            var servers = settings.Servers.Take(5).ToList();
            foreach (var server in servers)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                using (var ct = new CancellationTokenSource())
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct.Token, token.Token))
                {
                    // Each server's latency probe gets its own 30000 ms timeout, so one slow
                    // server cannot stall the whole selection.
                    ct.CancelAfter(30000);

                    try
                    {
                        server.Latency = client.TestServerLatency(server, 3, ct.Token);
                    }
                    catch (Exception)
                    {
                        // A failed or timed-out probe gets int.MaxValue, which sorts that server
                        // last when the lowest latency is chosen.
                        server.Latency = int.MaxValue;
                    }

                    // The cast binds before the division, so integer division truncates: a
                    // Distance of 12345.6 becomes 12345 / 1000 = 12 km.
                    sw.WriteLine("Hosted by {0} ({1}/{2}), distance: {3}km, latency: {4}ms",
                        server.Sponsor,
                        server.Name,
                        server.Country,
                        (int)server.Distance / 1000,
                        server.Latency);
                }
            }

            // OrderBy is stable, so servers with equal latency keep settings order; First throws
            // on an empty list, and RunSpeedTests catches and logs that.
            var test_server = servers.OrderBy(x => x.Latency).First();
            sw.WriteLine("Selected server: {0} ({1}/{2})",
                test_server.Sponsor,
                test_server.Name,
                test_server.Country);

            using (var ct = new CancellationTokenSource())
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct.Token, token.Token))
            {
                // The download test uses the linked token, so it stops on the 30 s timeout or on
                // the caller's cancellation, whichever comes first.
                ct.CancelAfter(30000);
                InvokeCollectMessage($"Speed test ({attempt + 1} of 3): download speed");
                double kbps = client.TestDownloadSpeed(test_server, settings.Download.ThreadsPerUrl, 2, linkedCts.Token);
                // Values above 1024 are shown in Mbps: 2560 becomes 2.5 Mbps, while exactly 1024
                // prints as 1024 Kbps.
                if (kbps > 1024)
                {
                    sw.WriteLine("Download speed: {0} Mbps", Math.Round(kbps / 1024, 2));
                }
                else
                {
                    sw.WriteLine("Download speed: {0} Kbps", Math.Round(kbps, 2));
                }

                // Checked after the download finishes, so a cancellation skips the upload test and
                // its blank separator line.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                using (var ctu = new CancellationTokenSource())
                using (var linkedCtsu = CancellationTokenSource.CreateLinkedTokenSource(ctu.Token, token.Token))
                {
                    // The upload test gets a fresh 30 s timeout, separate from the one used for
                    // the download.
                    ctu.CancelAfter(30000);
                    InvokeCollectMessage($"Speed test ({attempt + 1} of 3): upload speed");
                    double upload = client.TestUploadSpeed(test_server, settings.Upload.ThreadsPerUrl, 2, linkedCtsu.Token);
                    if (upload > 1024)
                    {
                        sw.WriteLine("Upload speed: {0} Mbps", Math.Round(upload / 1024, 2));
                    }
                    else
                    {
                        sw.WriteLine("Upload speed: {0} Kbps", Math.Round(upload, 2));
                    }
                    sw.WriteLine();
                }
            }
        }
    }
}
