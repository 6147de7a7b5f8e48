using DorlaTor.Core;
using Tests.Hosts;
using Xunit;

namespace Tests.Agent
{
    /// <summary>
    /// The agent's verbs, run as the installer runs them. (The service start itself stops here at
    /// its first Windows step, ServiceStopCoordinator's named event, and Startup2 at the DNS
    /// policy's STA thread, so neither is tested here.)
    /// </summary>
    public class AgentStartTests
    {
        [Fact]
        public void RemoveDataDeletesTheServiceAppData()
        {
            string productName = HostProcess.NewProductName();
            string appData = DorlaTorProcess.GetSvcAppDataDirectory(productName);
            // The service folder stands under the Windows folder, which is relative here: the
            // test and the program share the working directory, so both resolve it alike.
            Directory.CreateDirectory(appData);
            File.WriteAllText(Path.Combine(appData, "state.json"), "{}");

            using var host = new HostProcess("Zenrora.Service.dll", "removeData", productName);
            Assert.True(host.Process.WaitForExit(30000));
            Assert.Equal(0, host.Process.ExitCode);
            Assert.False(Directory.Exists(appData));
        }
    }
}
