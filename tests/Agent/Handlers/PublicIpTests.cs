using System;
using System.Threading.Tasks;
using DorlaTor.Core.WebApiInterface;
using Tests.Cli;
using Xunit;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace Tests.Agent.Handlers
{
    /// <summary>
    /// A loopback backend that answers the geo-IP call; "WebApi.Host" points at it while it lives.
    /// </summary>
    public sealed class GeoIpBackend : IDisposable
    {
        private readonly LoopbackServer server;
        private readonly string previousHost = ConfigurationManager.AppSettings["WebApi.Host"];

        public GeoIpBackend(int status, string answer)
        {
            server = new LoopbackServer(context => (context.Request.Url.AbsolutePath == "/api/v1/geoip" ? status : 404, answer));
            ConfigurationManager.AppSettings["WebApi.Host"] = server.Url;
        }

        public void Dispose()
        {
            ConfigurationManager.AppSettings["WebApi.Host"] = previousHost;
            server.Dispose();
        }
    }

    /// <summary>
    /// The public IP that `agent status` and the main screen show (PublicIpService); the answer
    /// reaching the CLI is tested in tests/Cli.
    /// </summary>
    [Collection(nameof(CliCollection))]
    public class PublicIpTests
    {
        [Fact]
        public async Task ABackendErrorGivesTheUnknownAddressAsAnError()
        {
            using var agent = await AgentHandlers.StartAsync();
            using var backend = new GeoIpBackend(500, "{\"message\":\"down\"}");

            var result = await agent.PublicIp.GetPublicIp();

            Assert.Equal(GeoIpResultType.Error, result.ResultType);
            Assert.Equal("0.0.0.0", result.GeoIpInfo.Ip);
        }
    }
}
