using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Osquery;
using EventReporting;
using Identity;
using OsqueryIpc;
using Tests.Cli;
using Xunit;

namespace Tests.Agent.Handlers
{
    /// <summary>
    /// The device posture checks a client runs through the agent (IOsquerySvc) and the desktop
    /// client's analytics events (ISnowplowSvc), each handler made as Startup2 makes it.
    /// </summary>
    [Collection(nameof(CliCollection))]
    public class PostureAndAnalyticsTests
    {
        /// <summary>Keeps the events handed to the agent's reporter.</summary>
        private sealed class RecordingReporter : EventReporterBase
        {
            public readonly ConcurrentQueue<ReportingEvent> Events = new();

            public RecordingReporter() : base("analyticsTest") { }

            public override void ReportEvent(ReportingEvent reportingEvent) => Events.Enqueue(reportingEvent);

            protected override string PostEvent(ReportingEvent reportingEvent) => null;
        }

        /// <summary>
        /// Each bundle's osquery checks run through osqueryi (here a script in its place that
        /// answers one row) and are compared with the expected values: a bundle whose value is
        /// found passes, the other is reported failed with the value it missed.
        /// </summary>
        [Fact]
        public async Task APostureBundleReportsOnlyTheBundleWhoseExpectedValueIsMissing()
        {
            string osqueryi = DorlaTorProcess.GetAbsolutePath("bin\\osqueryi.exe");
            File.WriteAllText(osqueryi, "#!/bin/sh\ncat >/dev/null\necho '[{\"name\":\"Defender\",\"state\":\"On\"}]'\n");
            File.SetUnixFileMode(osqueryi, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var agent = await AgentHandlers.StartAsync(a => new OsqueryService(a.Invoker, a.Reporter));
            var client = await agent.ConnectUiAsync();
            const string bundle = "{\"profileId\":\"p1\",\"bundles\":["
                + "{\"type\":\"antivirus\",\"compareMode\":\"all\",\"queries\":[{\"id\":\"q1\",\"execEnvironment\":\"osquery\",\"query\":\"select name, state from av\",\"compareMode\":\"AnyRes\",\"expected\":{\"results\":[{\"operator\":\"Equals\",\"value\":\"Defender\"}]}}]},"
                + "{\"type\":\"firewall\",\"compareMode\":\"all\",\"queries\":[{\"id\":\"q2\",\"execEnvironment\":\"osquery\",\"query\":\"select name, state from fw\",\"compareMode\":\"AnyRes\",\"description\":\"firewall off\",\"expected\":{\"results\":[{\"operator\":\"Contains\",\"value\":\"Enabled\"}]}}]}]}";
            try
            {
                var result = await client.Calls.ExecuteCallAsync<DpcResult>(typeof(IOsquerySvc), nameof(IOsquerySvc.ProcessDpcBundle), bundle);

                Assert.Equal("p1", result.ProfileId);
                Assert.False(result.TotalResult);
                var failed = Assert.Single(result.Data.Bundles);
                Assert.Equal("firewall", failed.Type);
                var query = Assert.Single(failed.Queries);
                Assert.Equal(("q2", false, "firewall off"), (query.Id, query.Result, query.ErrorDescription));
                Assert.Equal(new[] { "Enabled" }, query.Payload.Failed);
            }
            finally
            {
                File.Delete(osqueryi);
            }
        }

        /// <summary>
        /// The desktop client's events reach the agent's reporter between StartReporting and
        /// FlushAndStopReporting, and only then.
        /// </summary>
        [Fact]
        public async Task TheClientsEventsReachTheReporterOnlyWhileReportingIsStarted()
        {
            var reporter = new RecordingReporter();
            SnowplowReporting.Telemetry.Use(reporter);
            using var agent = await AgentHandlers.StartAsync(a => new SnowplowReporter(new ConnectionSettingsService(a.Profiles), a.Invoker));
            var client = await agent.ConnectUiAsync();
            Task Report(string name) => client.Calls.ExecuteCallAsync(typeof(ISnowplowSvc), nameof(ISnowplowSvc.ReportEvent), ReportingEvent.BuildFireflyEvent(name));

            await Report("before");
            await client.Calls.ExecuteCallAsync(typeof(ISnowplowSvc), nameof(ISnowplowSvc.StartReporting));
            await Report("during");
            await client.Calls.ExecuteCallAsync(typeof(ISnowplowSvc), nameof(ISnowplowSvc.FlushAndStopReporting));
            await Report("after");

            Assert.Equal(new object[] { "during" }, reporter.Events.Select(e => e.Context["fireflyEventData"]).ToArray());
        }

        /// <summary>
        /// Two bundles of the same type are both checked, each under its own bundle's type.
        /// </summary>
        [Fact]
        public async Task TwoBundlesOfTheSameTypeAreBothChecked()
        {
            string osqueryi = DorlaTorProcess.GetAbsolutePath("bin\\osqueryi.exe");
            File.WriteAllText(osqueryi, "#!/bin/sh\ncat >/dev/null\necho '[{\"name\":\"Defender\",\"state\":\"On\"}]'\n");
            File.SetUnixFileMode(osqueryi, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var agent = await AgentHandlers.StartAsync(a => new OsqueryService(a.Invoker, a.Reporter));
            var client = await agent.ConnectUiAsync();
            const string query = "{\"id\":\"q1\",\"execEnvironment\":\"osquery\",\"query\":\"select name, state from av\",\"compareMode\":\"AnyRes\",\"expected\":{\"results\":[{\"operator\":\"Equals\",\"value\":\"Defender\"}]}}";
            const string bundle = "{\"profileId\":\"p2\",\"bundles\":["
                + "{\"type\":\"antivirus\",\"compareMode\":\"all\",\"queries\":[" + query + "]},"
                + "{\"type\":\"antivirus\",\"compareMode\":\"all\",\"queries\":[" + query + "]}]}";
            try
            {
                var result = await client.Calls.ExecuteCallAsync<DpcResult>(typeof(IOsquerySvc), nameof(IOsquerySvc.ProcessDpcBundle), bundle);

                Assert.Equal("p2", result.ProfileId);
                Assert.True(result.TotalResult);
            }
            finally
            {
                File.Delete(osqueryi);
            }
        }
    }
}
