// Stand-in for the SpeedTest client library (see SpeedTest.csproj): no server list is known here, so
// GetSettings lists none; the tests time HTTP requests to a given server's URL.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SpeedTest.Models;

namespace SpeedTest
{
    public class SpeedTestClient
    {
        private const int UploadSize = 1024 * 1024;

        private static readonly HttpClient Http = new HttpClient();

        public Models.Settings GetSettings()
        {
            return new Models.Settings();
        }

        /// <summary>The shortest of the request times, in milliseconds.</summary>
        public int TestServerLatency(Server server, int retryCount = 3, CancellationToken ct = default)
        {
            long best = long.MaxValue;
            for (int i = 0; i < retryCount; i++)
            {
                var watch = Stopwatch.StartNew();
                using (Http.GetAsync(server.Url, HttpCompletionOption.ResponseHeadersRead, ct).GetAwaiter().GetResult())
                {
                }

                best = Math.Min(best, watch.ElapsedMilliseconds);
            }

            return (int)best;
        }

        /// <summary>Kbps over parallel downloads of the server's URL.</summary>
        public double TestDownloadSpeed(Server server, int simultaneousDownloads = 2, int retryCount = 2, CancellationToken ct = default)
        {
            return Measure(simultaneousDownloads, retryCount, async () => (await Http.GetByteArrayAsync(server.Url, ct)).LongLength);
        }

        /// <summary>Kbps over parallel uploads to the server's URL.</summary>
        public double TestUploadSpeed(Server server, int simultaneousUploads = 2, int retryCount = 2, CancellationToken ct = default)
        {
            var payload = new byte[UploadSize];
            return Measure(simultaneousUploads, retryCount, async () =>
            {
                using (await Http.PostAsync(server.Url, new ByteArrayContent(payload), ct))
                {
                    return payload.Length;
                }
            });
        }

        private static double Measure(int parallel, int retryCount, Func<Task<long>> transfer)
        {
            var watch = Stopwatch.StartNew();
            var bytes = Task.WhenAll(Enumerable.Range(0, Math.Max(1, parallel) * Math.Max(1, retryCount)).Select(_ => transfer()))
                .GetAwaiter().GetResult().Sum();
            return bytes * 8 / 1024.0 / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
        }
    }
}
