using NLog;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.Http.Client
{
    /// <summary>
    /// How a request is repeated when no answer comes or the server fails (5xx, 429).
    /// </summary>
    public class HttpRetryOptions
    {
        public int NumRetries { get; set; }

        public bool UseExponentialBackoff { get; set; }

        public int BackoffRatio { get; set; } = 2;

        public TimeSpan WaitBetweenRetries { get; set; } = TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// Sends HTTP requests, repeating them as the retry options say.
    /// </summary>
    public interface IHttpClientWrapper
    {
        Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content, CancellationToken cancellationToken, HttpRetryOptions retryOptions = null);
    }

    public class HttpClientWrapper : IHttpClientWrapper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// The answer of the last attempt; a failure to get any answer on the last attempt is
        /// thrown. Cancellation is never retried.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content, CancellationToken cancellationToken, HttpRetryOptions retryOptions = null)
        {
            int retries = retryOptions?.NumRetries ?? 0;
            TimeSpan wait = retryOptions?.WaitBetweenRetries ?? TimeSpan.Zero;
            for (int attempt = 0; ; attempt++)
            {
                HttpResponseMessage response = null;
                try
                {
                    using var request = new HttpRequestMessage(method, url) { Content = content };
                    response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    if (attempt >= retries || !IsRetryable(response.StatusCode))
                    {
                        return response;
                    }

                    Logger.Warn($"{method} {url} answered {(int)response.StatusCode}, retry {attempt + 1} of {retries} in {wait}");
                    response.Dispose();
                }
                catch (Exception e) when (attempt < retries && !cancellationToken.IsCancellationRequested &&
                                          (e is HttpRequestException || e is TaskCanceledException))
                {
                    Logger.Warn($"{method} {url} failed ({e.Message}), retry {attempt + 1} of {retries} in {wait}");
                }

                await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                if (retryOptions.UseExponentialBackoff)
                {
                    wait = TimeSpan.FromTicks(wait.Ticks * Math.Max(1, retryOptions.BackoffRatio));
                }
            }
        }

        private static bool IsRetryable(HttpStatusCode status)
        {
            return (int)status >= 500 || status == HttpStatusCode.TooManyRequests;
        }
    }
}
