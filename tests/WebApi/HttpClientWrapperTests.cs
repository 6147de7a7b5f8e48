using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Http.Client;
using Xunit;

namespace Tests.WebApi
{
    public class HttpClientWrapperTests
    {
        [Fact]
        public async Task ServerFailureIsRetriedUntilAnAnswerOrTheRetriesRunOut()
        {
            // The backend fails twice with 503, then answers.
            var statuses = new ConcurrentQueue<int>(new[] { 503, 503, 200 });
            using var server = new LoopbackServer(context => (statuses.TryDequeue(out int status) ? status : 500, null));
            string url = server.Url + "/";

            var wrapper = new HttpClientWrapper();
            var options = new HttpRetryOptions { NumRetries = 2, UseExponentialBackoff = true, WaitBetweenRetries = System.TimeSpan.FromMilliseconds(10) };

            using var answered = await wrapper.SendAsync(HttpMethod.Get, url, null, CancellationToken.None, options);
            Assert.Equal(HttpStatusCode.OK, answered.StatusCode);

            statuses.Enqueue(503);
            statuses.Enqueue(502);
            using var failed = await wrapper.SendAsync(HttpMethod.Get, url, null, CancellationToken.None, new HttpRetryOptions { NumRetries = 1 , WaitBetweenRetries = System.TimeSpan.Zero });
            Assert.Equal(HttpStatusCode.BadGateway, failed.StatusCode);
        }
    }
}
