using ConfigurationManager = DorlaTor.Core.ConfigurationManager;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using App.Login;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;
using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json.Linq;
using Tests.Agent.Handlers;
using Xunit;

namespace Tests.Agent.Login
{
    /// <summary>
    /// The agent's sign-in (LoginService, built as Startup2 builds it: see AgentHandlers) and the
    /// rules it rests on, against a tests-only backend and auth server on loopback. Every sign-in
    /// stops here at the caller's SID (OpenProcessToken), before the configuration engine
    /// (config-manager.dll) it goes on to, so the rules past it are taken on their own.
    /// The endpoints are process-wide settings, so these run with the tests that run alone.
    /// </summary>
    [Collection(nameof(Tests.Cli.CliCollection))]
    public class SignInRulesTests : IDisposable
    {
        private readonly LoopbackServer server;
        private readonly ConcurrentQueue<(string Path, string Authorization, string Body)> requests = new();
        private readonly string webApiHost = ConfigurationManager.AppSettings["WebApi.Host"];
        private readonly string webApiAuth = ConfigurationManager.AppSettings["WebApi.Auth"];

        public SignInRulesTests()
        {
            server = new LoopbackServer(Answer);
            ConfigurationManager.AppSettings["WebApi.Host"] = server.Url;
            ConfigurationManager.AppSettings["WebApi.Auth"] = server.Url;
        }

        public void Dispose()
        {
            server.Dispose();
            ConfigurationManager.AppSettings["WebApi.Host"] = webApiHost;
            ConfigurationManager.AppSettings["WebApi.Auth"] = webApiAuth;
        }

        /// <summary>
        /// Answers by the token sent: "accepted" is taken, "refused" and "revoked" are refused for
        /// good, "busy" and "limited" are errors the client may get over.
        /// </summary>
        private (int, string) Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            requests.Enqueue((path, context.Request.Headers["Authorization"], body));
            string token = path == "/oauth/token"
                ? HttpUtility.ParseQueryString(body)["subject_token"]
                : (string)JObject.Parse(body)["refreshToken"];

            return token switch
            {
                "accepted" => (200, "{\"access_token\":\"exchanged-token\"}"),
                "busy" => (503, "{\"message\":\"try later\"}"),
                "limited" => (429, "{\"message\":\"slow down\"}"),
                _ => (path == "/oauth/token" ? 400 : 401, "{\"message\":\"refused\"}"),
            };
        }

        /// <summary>
        /// The desktop client's silent SSO sign-in fails closed, the agent staying signed out: when
        /// SSO is not configured, without asking the auth server; when it is (in the global config
        /// from the backend), when the exchange of the token at the auth server, asked with the
        /// configured Auth0 client id, is refused. An accepted exchange goes on to the client's
        /// owner SID, where it stops here.
        /// </summary>
        [Fact]
        public async Task SsoSignInFailsClosedWhenNotConfiguredOrRefused()
        {
            using var agent = await AgentHandlers.StartAsync();
            var sso = new LoginArgs { azureToken = "refused", clientPid = Environment.ProcessId };

            Assert.False((await agent.Login.LoginWithSSO(sso)).LoginSucceeded);
            Assert.Empty(requests);
            Assert.Equal(LoginType.Cancelled, (await agent.Login.GetLoginStatus()).LoginType);

            agent.GlobalConfig.OnGlobalConfigReceived(new GlobalConfig { Sso = new SsoConfig { SsoClientId = "sso", Auth0ClientId = "auth0-client" } });
            Assert.False((await agent.Login.LoginWithSSO(sso)).LoginSucceeded);
            var state = await agent.Login.GetLoginStatus();
            Assert.Equal((LoginStatus.LoggedOut, LoginType.NoLogin), (state.Status, state.LoginType));
            Assert.Equal(("/oauth/token", "Bearer auth0-client"), Assert.Single(requests.Select(r => (r.Path, r.Authorization))));
        }

        /// <summary>
        /// A renewable session that expires while signed in: the VPN host first leaves pre-login
        /// mode. While silent SSO can't sign in again, the user is signed out in full (the UI is
        /// told, the stored session dropped). Once it can, the session is torn down softly for the
        /// silent re-login: the tunnel is terminated, the session cleared and the DPC bundle
        /// disabled, the logged-out state applied (the profile's tenant kept) with the stored
        /// session kept, and the UI asked to sign in again instead of being told of a sign-out.
        /// </summary>
        [Fact]
        public async Task ARenewableSessionsExpirySignsOutOrTearsDownSoftlyForTheSilentReLogin()
        {
            var profile = new UserProfile { UserName = "jane", TenantId = "acme", QuickLoginEnabled = true, ProtectedSdpSession = "stored" };
            using var agent = await AgentHandlers.StartAsync(profile: profile);
            var (_, ui) = await agent.ConnectUiAsync();
            // GetLoginStatus hands out the service's own state: signed in, as a completed sign-in
            // leaves it (a sign-in itself stops here at the caller's SID).
            var state = await agent.Login.GetLoginStatus();
            (state.Status, state.Sid, state.LoginType) = (LoginStatus.LoggedIn, "S-1-5-21-7", LoginType.SilentSso);

            await agent.Login.HandleRenewableSessionExpiry(NotificationResourceHelper.CreateLogoutNotification());

            Assert.Equal(new object[] { false }, agent.Vpn.Log.First(c => c.Member == "SetPreLoginMode").Args);
            await ui.Called(nameof(ISvcToUiCallbacks.OnSignOut));
            Assert.Equal((false, null), (profile.QuickLoginEnabled, profile.ProtectedSdpSession));

            (profile.QuickLoginEnabled, profile.ProtectedSdpSession) = (true, "stored");
            agent.GlobalConfig.OnGlobalConfigReceived(new GlobalConfig { Sso = new SsoConfig { SsoClientId = "sso", Auth0ClientId = "auth0-client" } });
            (state.Status, state.Sid, state.LoginType) = (LoginStatus.LoggedIn, "S-1-5-21-7", LoginType.SilentSso);
            int vpnCalls = agent.Vpn.Log.Count, deviceCalls = agent.Device.Log.Count, bundleCalls = agent.DpcBundle.Log.Count, signOuts = ui.Log.Count(c => c.Member == nameof(ISvcToUiCallbacks.OnSignOut));

            await agent.Login.HandleRenewableSessionExpiry(NotificationResourceHelper.CreateLogoutNotification());

            var vpn = agent.Vpn.Log.Skip(vpnCalls).Where(c => c.Member is "SetPreLoginMode" or "Terminate").ToArray();
            Assert.Equal(new object[] { "SetPreLoginMode", false, "Terminate" }, new[] { vpn[0].Member, vpn[0].Args[0], vpn[1].Member });
            Assert.Contains(agent.Device.Log.Skip(deviceCalls), c => c.Member == "set_CurrentUserSession" && c.Args[0] == null);
            Assert.Contains(agent.DpcBundle.Log.Skip(bundleCalls), c => c.Member == "Disable");
            Assert.Equal((LoginStatus.LoggedOut, LoginType.None, "", "acme"), (state.Status, state.LoginType, state.Sid, state.TenantId));
            Assert.Equal((true, "stored"), (profile.QuickLoginEnabled, profile.ProtectedSdpSession));
            await ui.Called(nameof(ISvcToUiCallbacks.OnSsoReLoginRequired));
            Assert.Equal(signOuts, ui.Log.Count(c => c.Member == nameof(ISvcToUiCallbacks.OnSignOut)));
        }

        /// <summary>
        /// A stored session whose refresh the backend refuses is discarded (the sign-in then asks
        /// to sign in again), one the backend is too busy for is retried, as RestoreSmbSessionAsync
        /// classifies the web API client's errors.
        /// </summary>
        [Fact]
        public void ARefusedRefreshDiscardsTheStoredSessionABusyOneIsRetried()
        {
            var client = DorlaTor.Core.WebApiInterface.WebApi.NewSmbWebApiClient(null);
            SdpResolution Refresh(string refreshToken)
            {
                var error = Assert.Throws<HttpClientException>(() => client.RefreshTokens(new Session { AccessToken = "a", RefreshToken = refreshToken }, true));
                Assert.False(error.NetworkIssue);
                return LoginService.ClassifyHttpError(error);
            }

            Assert.Equal(SdpResolution.Discard, Refresh("revoked"));
            Assert.Equal(SdpResolution.Retry, Refresh("busy"));
            Assert.Equal(SdpResolution.Retry, Refresh("limited"));
        }

        /// <summary>
        /// A stored session is refreshed only while it can be restored and holds a refresh token;
        /// without one it is used as it is, and an expired one is discarded.
        /// </summary>
        [Fact]
        public void AStoredSessionIsRefreshedReusedOrDiscarded()
        {
            SdpResolution? Verdict(Session session) => LoginService.EvaluateSessionRestorability(Session.Parse(session.ToString()));
            DateTime later = DateTime.UtcNow.AddDays(1);

            Assert.Null(Verdict(new Session { AccessToken = "a", RefreshToken = "r", RefreshTokenExpirationUtc = later }));
            Assert.Equal(SdpResolution.ReuseWithoutRefresh, Verdict(new Session { AccessToken = "a", AccessTokenExpirationUtc = later }));
            Assert.Equal(SdpResolution.Discard, Verdict(new Session { RefreshToken = "r", RefreshTokenExpirationUtc = DateTime.UtcNow.AddDays(-1), AccessTokenExpirationUtc = later }));
        }

        /// <summary>
        /// The silent SSO sign-in exchanges the Windows user's token at the auth server, with the
        /// SSO client id as bearer: an accepted exchange gives the token to sign in with, a refused
        /// one nothing (the sign-in fails closed), a busy server an error with its status.
        /// </summary>
        [Fact]
        public async Task TheSsoExchangeGivesTheTokenNothingWhenRefusedAndThrowsWhenBusy()
        {
            IAuth0TokenExchangeClient exchange = new Auth0TokenExchangeClient();

            Assert.Equal("exchanged-token", await exchange.ExchangeAsync("auth0-client", "accepted", default));
            Assert.True(requests.TryDequeue(out var request));
            Assert.Equal(("/oauth/token", "Bearer auth0-client"), (request.Path, request.Authorization));
            Assert.Equal("urn:ietf:params:oauth:grant-type:token-exchange", HttpUtility.ParseQueryString(request.Body)["grant_type"]);

            Assert.Null(await exchange.ExchangeAsync("auth0-client", "refused", default));
            var busy = await Assert.ThrowsAsync<HttpClientException>(() => exchange.ExchangeAsync("auth0-client", "busy", default));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, busy.HttpStatus);
        }

        /// <summary>
        /// An id token is taken only from the product's auth server: its issuer is read from the
        /// token's payload and checked against the product's domains; a token that is no JWT has
        /// no issuer and is refused.
        /// </summary>
        [Fact]
        public void AnIdTokenIsTakenOnlyFromTheProductsAuthServer()
        {
            static string Token(string issuer) => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                new JObject { ["iss"] = issuer, ["name"] = "Jöe ?>" }.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
            string error = null;

            Assert.True(ConfigurationManager.IsValidDomain(LoginService.ExtractJwtIssuer(Token($"https://auth.{DorlaTorProcess.ProductName.ToLowerInvariant()}.com/")), ref error));
            Assert.False(ConfigurationManager.IsValidDomain(LoginService.ExtractJwtIssuer(Token("https://login.example.org/")), ref error));
            Assert.False(ConfigurationManager.IsValidDomain(LoginService.ExtractJwtIssuer("not-a-jwt"), ref error));
        }

        /// <summary>
        /// An automatic sign-in by another Windows user than the device's recorded owner
        /// re-associates the device only when switching users is enabled; with no recorded owner,
        /// only when the caller also has a user principal name.
        /// </summary>
        [Fact]
        public void TheRecordedOwnerDecidesWhetherAnotherUserMaySignIn()
        {
            Assert.Equal(LoginDecision.SameUser, LoginService.EvaluateLoginDecision("S-1-5-21-7", "s-1-5-21-7", false, false));
            Assert.Equal(LoginDecision.Proceed, LoginService.EvaluateLoginDecision("S-1-5-21-7", "S-1-5-21-8", false, true));
            Assert.Equal(LoginDecision.SwitchRejected, LoginService.EvaluateLoginDecision("S-1-5-21-7", "S-1-5-21-8", true, false));
            Assert.Equal(LoginDecision.Proceed, LoginService.EvaluateLoginDecision(null, "S-1-5-21-8", true, true));
            Assert.Equal(LoginDecision.Skip, LoginService.EvaluateLoginDecision(" ", "S-1-5-21-8", false, true));
        }
    }
}
