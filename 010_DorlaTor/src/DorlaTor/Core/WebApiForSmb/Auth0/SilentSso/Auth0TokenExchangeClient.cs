using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json.Linq;
using NLog;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.WebApiForSmb.Auth0.SilentSso
{
    /// <summary>
    /// Exchanges the Windows user's identity-provider token for the product's own token (OAuth
    /// token exchange at the auth server's /oauth/token).
    /// </summary>
    public interface IAuth0TokenExchangeClient
    {
        /// <summary>
        /// The exchanged token, or null when the auth server rejected the exchange. An error it may
        /// get over (5xx, 429) or no answer throws <see cref="HttpClientException"/>.
        /// </summary>
        Task<string> ExchangeAsync(string bearer, string subjectToken, CancellationToken cancellationToken);
    }

    public class Auth0TokenExchangeClient : IAuth0TokenExchangeClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly HttpClient Http = new HttpClient();

        public async Task<string> ExchangeAsync(string bearer, string subjectToken, CancellationToken cancellationToken)
        {
            string uri = ConfigurationManager.AppSettings["WebApi.Auth"]?.TrimEnd('/') + "/oauth/token";
            using var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "urn:ietf:params:oauth:grant-type:token-exchange"),
                    new KeyValuePair<string, string>("subject_token", subjectToken),
                    new KeyValuePair<string, string>("subject_token_type", "urn:ietf:params:oauth:token-type:jwt"),
                }),
            };
            if (!string.IsNullOrEmpty(bearer))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new HttpClientException("Token exchange: no answer", e);
            }

            using (response)
            {
                string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return (string)JObject.Parse(content)["access_token"];
                }

                if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    throw new HttpClientException(response.StatusCode, $"Token exchange: {(int)response.StatusCode} {content}");
                }

                Logger.Warn($"Token exchange rejected: {(int)response.StatusCode} {content}");
                return null;
            }
        }
    }
}
