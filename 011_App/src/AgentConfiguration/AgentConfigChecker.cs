using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Http.Client;
using Sessions.Notifications;

namespace AgentConfiguration
{
    /// <summary>
    /// Fetches the agent configuration from the endpoint the global configuration names
    /// (WebApi.AgentConfigEndpointUrl) every check interval and hands the JSON to the subscribed
    /// handlers. The interval comes with the global configuration and is taken in seconds; an
    /// unset or non-positive interval stops the checks.
    /// </summary>
    public class AgentConfigChecker : ISessionNotifier, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IHttpClientWrapper _httpClient;
        private readonly Timer _timer;
        private readonly object _gate = new object();
        private EventHandler<string> _handlers;
        private int _checking;

        public AgentConfigChecker(IHttpClientWrapper httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _timer = new Timer(_ => _ = CheckAsync(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void AddSessionHandler(EventHandler<string> handler)
        {
            lock (_gate)
            {
                _handlers += handler;
            }
        }

        public void RemoveSessionHandler(EventHandler<string> handler)
        {
            lock (_gate)
            {
                _handlers -= handler;
            }
        }

        public void SetSessionTimeout(int? timeout)
        {
            if (timeout is int seconds && seconds > 0)
            {
                Logger.Info($"Agent config check every {seconds} s");
                _timer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
            }
            else
            {
                Logger.Info("Agent config check stopped: no check interval");
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private async Task CheckAsync()
        {
            // A check still running when the timer fires again is not doubled.
            if (Interlocked.Exchange(ref _checking, 1) == 1)
                return;
            try
            {
                string url = WebApi.AgentConfigEndpointUrl;
                if (string.IsNullOrWhiteSpace(url))
                    return;

                using var response = await _httpClient.SendAsync(HttpMethod.Get, url, null, CancellationToken.None).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn($"Agent config check failed: HTTP {(int)response.StatusCode}");
                    return;
                }

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                EventHandler<string> handlers;
                lock (_gate)
                {
                    handlers = _handlers;
                }
                handlers?.Invoke(this, json);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Agent config check failed");
            }
            finally
            {
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
