using ConfigurationManager = DorlaTor.Core.ConfigurationManager;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.WebApi
{
    /// <summary>
    /// Drives SmbWebApiClient, made by WebApi.NewSmbWebApiClient from the configured
    /// "WebApi.Host", against a tests-only backend on loopback.
    /// </summary>
    public class SmbWebApiClientTests : IDisposable
    {
        private readonly LoopbackServer _server;
        private readonly ConcurrentQueue<(string Method, string Path, string Authorization, JObject Body)> _requests = new();

        public SmbWebApiClientTests()
        {
            _server = new LoopbackServer(Answer);
            ConfigurationManager.AppSettings["WebApi.Host"] = _server.Url;
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        private (int, string) Answer(HttpListenerContext context)
        {
            string text = new StreamReader(context.Request.InputStream).ReadToEnd();
            JObject body = text.Length > 0 ? JObject.Parse(text) : null;
            string path = context.Request.Url.AbsolutePath;
            _requests.Enqueue((context.Request.HttpMethod, path, context.Request.Headers["Authorization"], body));

            return (path, (string)body?["refreshToken"]) switch
            {
                ("/api/v1/sdp/sessions", _) => (200, SessionJson("access-1", "refresh-1", "tcp-1")),
                ("/api/v1/sdp/sessions/refresh", "refresh-1") => (200, SessionJson("access-2", "refresh-2", "tcp-2")),
                ("/api/v1/sdp/sessions/refresh", _) => (401, "{\"message\":\"refresh token revoked\"}"),
                _ => (404, "{\"message\":\"no such endpoint\"}"),
            };
        }

        private static string SessionJson(string access, string refresh, string tcp)
        {
            return new JObject
            {
                ["accessToken"] = access,
                ["refreshToken"] = refresh,
                ["tcpToken"] = tcp,
                ["accessTokenExpiration"] = "2099-01-01T10:00:00Z",
                ["refreshTokenExpiration"] = "2099-02-01T10:00:00Z",
                ["tcpTokenExpiration"] = "2020-01-01T10:00:00Z",
            }.ToString();
        }

        [Fact]
        public void CreatesSessionAndRefreshesItsTokens()
        {
            SmbWebApiClient client = DorlaTor.Core.WebApiInterface.WebApi.NewSmbWebApiClient(null);

            Session session = client.CreateSdpSession(new SmbWebApiAuth("id-token", "tenant-7", null));

            Assert.True(_requests.TryDequeue(out var create));
            Assert.Equal(("POST", "/api/v1/sdp/sessions", "Bearer id-token"), (create.Method, create.Path, create.Authorization));
            Assert.Equal("tenant-7", (string)create.Body["tenantId"]);
            Assert.Equal(("access-1", "refresh-1", "tcp-1"), (session.AccessToken, session.RefreshToken, session.TcpToken));
            Assert.Equal(new DateTime(2099, 2, 1, 10, 0, 0, DateTimeKind.Utc), session.RefreshTokenExpirationUtc);
            Assert.False(session.HasAccessTokenExpired());
            Assert.True(session.HasTcpTokenExpired());

            // The stored form of the session is what a later start parses back.
            Session refreshed = client.RefreshTokens(Session.Parse(session.ToString()), true);

            Assert.True(_requests.TryDequeue(out var refresh));
            Assert.Equal(("POST", "/api/v1/sdp/sessions/refresh", "Bearer access-1"), (refresh.Method, refresh.Path, refresh.Authorization));
            Assert.Equal("refresh-1", (string)refresh.Body["refreshToken"]);
            Assert.Equal(("access-2", "refresh-2", "tcp-2"), (refreshed.AccessToken, refreshed.RefreshToken, refreshed.TcpToken));
        }

        [Fact]
        public void RejectedRefreshThrowsWithStatusOrGivesNull()
        {
            SmbWebApiClient client = DorlaTor.Core.WebApiInterface.WebApi.NewSmbWebApiClient(null);
            var revoked = new Session { AccessToken = "access-1", RefreshToken = "revoked" };

            var error = Assert.Throws<HttpClientException>(() => client.RefreshTokens(revoked, true));

            Assert.Equal(HttpStatusCode.Unauthorized, error.HttpStatus);
            Assert.False(error.NetworkIssue);
            Assert.Contains("refresh token revoked", error.Message);
            Assert.Null(client.RefreshTokens(revoked, false));
        }

        [Fact]
        public void UnreachableBackendIsANetworkIssue()
        {
            _server.Dispose();
            SmbWebApiClient client = DorlaTor.Core.WebApiInterface.WebApi.NewSmbWebApiClient(null);

            var error = Assert.Throws<HttpClientException>(() => client.CreateSdpSession(new SmbWebApiAuth("id-token", "tenant-7")));

            Assert.True(error.NetworkIssue);
            Assert.Null(error.HttpStatus);
        }
    }
}
