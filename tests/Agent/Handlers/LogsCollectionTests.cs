using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DiagnosticsLogs;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using ICSharpCode.SharpZipLib.Zip;
using Tests.Cli;
using Xunit;
using ZipArchiving;

namespace Tests.Agent.Handlers
{
    /// <summary>
    /// The desktop client's log collection and troubleshooting (LogsCollectionService over
    /// LogsCollector and LogArchiver).
    /// </summary>
    [Collection(nameof(CliCollection))]
    public class LogsCollectionTests
    {
        /// <summary>
        /// The collection TroubleshootingWindowVm.Run starts, in the mode it sends. Here the run
        /// stops at its app-settings step (WindowsIdentity), after the app and service logs, and so
        /// ends Failed; on Windows it goes on to the archive.
        /// </summary>
        [Fact]
        public async Task TheTroubleshootingWindowsCollectionReportsItsStepsAndItsEndToTheUi()
        {
            using var agent = await AgentHandlers.StartAsync();
            string profileDir = Directory.CreateTempSubdirectory("profile").FullName;
            agent.Device.Answer("get_UserProfileDir", profileDir).Answer("get_DeviceId", "device1").Answer("get_TenantId", "acme");
            agent.Profiles.SetUserProfileDir(profileDir);
            agent.Profiles.SetCurrentUserProfile(new UserProfile { UserID = "u1" });
            var ui = await agent.ConnectUiAsync();

            await ui.Calls.ExecuteCallAsync(typeof(ILogsCollectionSvc), nameof(ILogsCollectionSvc.CollectLogs),
                new CollectLogsArgs { LogsMode = LogsCollectionMode.CliTroubleshoot });

            var end = (LogsCollectionCompletedArgs)(await ui.Callbacks.Called("OnLogsCollectionCompleted"))[0];
            var steps = ui.Callbacks.Log.Where(c => c.Member == "OnLogsCollectionStatus").Select(c => (string)c.Args[0]).ToList();
            Assert.Equal(LogCollectionCompletedStatus.Failed, end.LogCollectionCompletedStatus);
            Assert.Equal(DorlaTorProcess.GetCollectedLogsDirectory(), end.FolderPath);
            Assert.StartsWith("acme-", end.FileName);
            Assert.Equal(new[] { "LogsCollection_StartingJob", "LogsCollection_AppLogs", "LogsCollection_ServiceLogs",
                "LogsCollection_AppSettings" }, steps.Where(s => s.StartsWith("LogsCollection_")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(profileDir, "Temp")));
            Directory.Delete(profileDir, true);
        }

        /// <summary>
        /// A support request's collection that ends before its steps (no user profile yet) leaves
        /// the service free: the user's collection that follows runs and reports its own end.
        /// </summary>
        [Fact]
        public async Task ACollectionThatEndsBeforeItsStepsDoesNotBlockTheNextOne()
        {
            using var agent = await AgentHandlers.StartAsync();
            string profileDir = Directory.CreateTempSubdirectory("profile").FullName;
            agent.Device.Answer("get_UserProfileDir", profileDir).Answer("get_DeviceId", "device1").Answer("get_TenantId", "acme");
            agent.Profiles.SetUserProfileDir(profileDir);
            var ui = await agent.ConnectUiAsync();

            await Xunit.Record.ExceptionAsync(() => agent.LogsCollection.CollectLogs(new CollectLogsArgs
                { LogsMode = LogsCollectionMode.AutoLogsCollectionWithSupportTicket, LogsRequest = new CollectLogsRequest { RequestId = "r1" } }));
            agent.Profiles.SetCurrentUserProfile(new UserProfile { UserID = "u1" });
            await agent.LogsCollection.CollectLogs(new CollectLogsArgs { LogsMode = LogsCollectionMode.CliTroubleshoot });

            var end = (LogsCollectionCompletedArgs)(await ui.Callbacks.Called("OnLogsCollectionCompleted"))[0];
            Assert.Equal(LogCollectionCompletedStatus.Failed, end.LogCollectionCompletedStatus);
            Assert.StartsWith("acme-", end.FileName);
            Directory.Delete(profileDir, true);
        }

        /// <summary>
        /// A support request that arrives while the user's collection runs is ignored: the user's
        /// run keeps its mode, and so still reports its end to the UI.
        /// </summary>
        [Fact]
        public async Task ASupportRequestDuringTheUsersCollectionLeavesItsEndToTheUi()
        {
            using var agent = await AgentHandlers.StartAsync();
            string profileDir = Directory.CreateTempSubdirectory("profile").FullName;
            agent.Device.Answer("get_UserProfileDir", profileDir).Answer("get_DeviceId", "device1").Answer("get_TenantId", "acme");
            agent.Profiles.SetUserProfileDir(profileDir);
            agent.Profiles.SetCurrentUserProfile(new UserProfile { UserID = "u1" });
            var ui = await agent.ConnectUiAsync();

            Task users = agent.LogsCollection.CollectLogs(new CollectLogsArgs { LogsMode = LogsCollectionMode.CliTroubleshoot });
            await agent.LogsCollection.CollectLogs(new CollectLogsArgs
                { LogsMode = LogsCollectionMode.AutoLogsCollectionWithSupportTicket, LogsRequest = new CollectLogsRequest { RequestId = "r1" } });
            await users;

            var end = (LogsCollectionCompletedArgs)(await ui.Callbacks.Called("OnLogsCollectionCompleted"))[0];
            Assert.Equal(LogCollectionCompletedStatus.Failed, end.LogCollectionCompletedStatus);
            Assert.StartsWith("acme-", end.FileName);
            Directory.Delete(profileDir, true);
        }

        /// <summary>
        /// The run's last steps as RunCollection takes them: the collected files zipped under the
        /// run's timestamp, the zip copied to the collected-logs folder and wrapped in an outer
        /// archive there.
        /// </summary>
        [Fact]
        public void TheCollectedFilesEndInAnOuterArchiveAroundOneLockedWithTheTimestamp()
        {
            string root = Directory.CreateTempSubdirectory("logs").FullName;
            string collection = Path.Combine(root, "Temp", "acme-20240131094500-u1-host");
            Directory.CreateDirectory(Path.Combine(collection, "app_logs", "jane"));
            File.WriteAllText(Path.Combine(collection, "app_logs", "jane", "agent.log"), "agent log");
            string saved = Path.Combine(root, "acme-20240131094500-u1-host.zip");
            var archiver = new LogArchiver();

            archiver.ReplaceText("20240131094500", collection + ".zip", collection);
            File.Copy(collection + ".zip", saved);
            archiver.NormalizeText(saved);

            Assert.False(File.Exists(saved));
            using var outer = new ZipFile(Directory.GetFiles(root, "*.zip").Single());
            Assert.Equal(Path.GetFileName(saved), Assert.Single(outer.Cast<ZipEntry>()).Name);
            var copy = new MemoryStream();
            outer.GetInputStream(0).CopyTo(copy);
            using var inner = new ZipFile(copy) { Password = "20240131094500" };
            var entry = inner.GetEntry("app_logs/jane/agent.log");
            Assert.True(entry.IsCrypted);
            using var log = new StreamReader(inner.GetInputStream(entry));
            Assert.Equal("agent log", log.ReadToEnd());
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The app-logs step with two users' log folders: the summary lists the files copied for
        /// both, not only the last user's.
        /// </summary>
        [Fact]
        public void TheSummaryListsTheAppLogsOfEveryUser()
        {
            string root = Directory.CreateTempSubdirectory("logs").FullName;
            var files = new SummaryFiles(root);
            var collector = new LogsCollector(files, null, null);
            collector.SetOutputPath(Path.Combine(root, "out"));

            collector.StartCollection(new CancellationTokenSource());

            Assert.Equal(new[] { Path.Combine(root, "jane", "log", "agent.log"), Path.Combine(root, "john", "log", "agent.log") },
                File.ReadAllLines(Path.Combine(root, "out", "copied_logs.txt")));
            Directory.Delete(root, true);
        }

        /// <summary>Two users' log folders under one root; copying only lists the files.</summary>
        private sealed class SummaryFiles(string root) : DiagnosticsBase.DiagnosticCollectorBase
        {
            private string logPath;
            public string UserProfileDir => root;
            public string GetSummaryFileName() => "copied_logs.txt";
            public string GetLogBackupFolderName() => "app_logs";
            public string GetServiceLogsFolderName() => "dump_files";
            public string GetRoutesFileName() => "routing_table.txt";
            public string GetLogPath() => logPath;
            public void SetLogPath(string directory) => logPath = directory;
            public bool CreateFolderIfNotExists(string dir) => Directory.CreateDirectory(dir).Exists;
            public void CopyAppLogs(IList<string> appLogFiles, string targetAppLogsDir, List<string> copiedAppLogFiles, CancellationTokenSource cts) => copiedAppLogFiles.AddRange(appLogFiles);

            public IEnumerable<(string username, string dir)> GetAppLogsSubfolders()
            {
                foreach (string user in new[] { "jane", "john" })
                {
                    Directory.CreateDirectory(Path.Combine(root, user, "log"));
                    File.WriteAllText(Path.Combine(root, user, "log", "agent.log"), "log");
                    yield return (user, Path.Combine(root, user));
                }
            }
        }
    }
}
