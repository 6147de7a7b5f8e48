using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
        private readonly HttpListener listener = new HttpListener();
        private readonly string previousHost = ConfigurationManager.AppSettings["WebApi.Host"];

        public GeoIpBackend(int status, string answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string host = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            listener.Prefixes.Add(host + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/api/v1/geoip" ? status : 404;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            ConfigurationManager.AppSettings["WebApi.Host"] = host;
        }

        public void Dispose()
        {
            ConfigurationManager.AppSettings["WebApi.Host"] = previousHost;
            listener.Close();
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
