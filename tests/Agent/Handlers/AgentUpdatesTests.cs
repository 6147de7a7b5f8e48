using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using AgentUpdates;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using HttpTransport2;
using Tests.Cli;
using VpnService;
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
    }
}
