using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using AgentUpdates;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Service;
using HttpTransport;
using SessionEvents;
using Tests.Cli;
using VpnService;
using Yarkon.Agent.Client;
using Xunit;
using FileSystemOperations = FileSystemAdapter.FileSystemOperations;

namespace Tests.Agent.Handlers
{
    [Collection(nameof(CliCollection))]
    public class AgentUpdatesTests
    {
        /// <summary>
        /// The update the CLI's `agent update` and the desktop client's prompt start: a package
        /// whose updater carries no valid signature is dropped and the updater is not run. (Here
        /// WinVerifyTrust is missing, so every package is refused.)
        /// </summary>
        [Fact]
        public async Task AnUpdaterWithoutAValidSignatureIsRefusedDeletedAndNotRun()
        {
            using var agent = await AgentHandlers.StartAsync();
            new AgentUpdatesService(agent.Vpn.As<IVpnServiceHost>(), agent.Profiles, agent.Invoker, agent.Reporter,
                new HttpRequestFactory(), new FileSystemOperations());
            string updater = DorlaTorProcess.GetExtractedUpdaterExePath();
            string package = AgentUpdatesService.GetUpdateZipPath();
            using (var zip = new ZipArchive(File.Create(package), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(Path.GetFileName(updater)).Open()))
            {
                writer.Write("MZ unsigned");
            }
            var client = await agent.ConnectUiAsync();

            Assert.False(await client.Calls.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.ExecuteUpdater)));
            Assert.True(File.Exists(updater));
            Assert.False(File.Exists(package));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(updater), "callargs.json")));
            Directory.Delete(Path.GetDirectoryName(updater), true);
        }

        /// <summary>
        /// A session that starts with no upgrade behind it, or after an upgrade that failed,
        /// reports no upgrade success.
        /// </summary>
        [Fact]
        public async Task OnlyACompletedUpgradeIsReportedAsSucceeded()
        {
            using var agent = await AgentHandlers.StartAsync();
            var reporter = new RecordingReporter();
            reporter.SetUserProfile(new());
            var updates = new AgentUpdatesService(agent.Vpn.As<IVpnServiceHost>(), agent.Profiles, agent.Invoker, reporter,
                new HttpRequestFactory(), new FileSystemOperations());

            await ((ISessionListener)updates).OnSessionStarted(null);
            await updates.OnUpgradeCompleted(false);
            Assert.DoesNotContain("UPGRADE_SUCCEED", reporter.Events);

            await updates.OnUpgradeCompleted(true);
            Assert.Contains("UPGRADE_SUCCEED", reporter.Events);
        }

        /// <summary>
        /// The periodic update check before the app configuration is loaded (not signed in)
        /// declines the update.
        /// </summary>
        [Fact]
        public async Task TheUpdateCheckBeforeTheAppConfigurationIsLoadedDeclines()
        {
            using var agent = await AgentHandlers.StartAsync();
            var updates = new AgentUpdatesService(agent.Vpn.As<IVpnServiceHost>(), agent.Profiles, agent.Invoker, agent.Reporter,
                new HttpRequestFactory(), new FileSystemOperations());
            var appConfig = DorlaTor.Core.WebApiInterface.WebApi.AppConfig;
            DorlaTor.Core.WebApiInterface.WebApi.AppConfig = null;
            try
            {
                Assert.False(await updates.PerformAutoUpdateIfRequired());
            }
            finally
            {
                DorlaTor.Core.WebApiInterface.WebApi.AppConfig = appConfig;
            }
        }

        private sealed class RecordingReporter : YarkonEventReporter
        {
            public readonly ConcurrentQueue<string> Events = new();

            public RecordingReporter() : base(new YarkonAgentClientWrapper()) { }

            public override void ReportEvent(ReportingEvent reportingEvent) => Events.Enqueue(reportingEvent.EventName);
        }
    }
}
