using System.Threading.Tasks;
using Tests.Cli;
using Xunit;

namespace Tests.Agent.Handlers
{
    /// <summary>
    /// The UI sessions hub (UiSessionManager) as the CLI and the desktop client reach it.
    /// </summary>
    [Collection(nameof(CliCollection))]
    public class UiSessionTests
    {
        [Fact]
        public async Task TestBreakpipeReachesTheConnectedUiSessionsCallback()
        {
            using var agent = await AgentHandlers.StartAsync();
            var ui = await agent.ConnectUiAsync();

            string output = await CliTests.RunCliAsync("test", "breakpipe");

            Assert.Contains(" done.", output);
            await ui.Callbacks.Called("BreakPipe");
        }
    }
}
