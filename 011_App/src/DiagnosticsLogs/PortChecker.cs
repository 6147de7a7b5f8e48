using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace DiagnosticsLogs
{
    /// <summary>
    /// TCP reachability of an endpoint for the collected logs (ncat.txt): one line per probe,
    /// telling whether a connection opened within the timeout.
    /// </summary>
    public static class PortChecker
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public static string Check(string host, int port, CancellationToken ct = default)
        {
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            var watch = Stopwatch.StartNew();
            try
            {
                client.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult();
                return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {host}:{port} connected in {watch.ElapsedMilliseconds} ms{Environment.NewLine}";
            }
            catch (Exception ex)
            {
                return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {host}:{port} not reachable after {watch.ElapsedMilliseconds} ms: {ex.Message}{Environment.NewLine}";
            }
        }
    }
}
