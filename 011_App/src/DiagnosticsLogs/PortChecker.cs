using System;
using System.Diagnostics;
using System.Threading;
using TcpConnect;

namespace DiagnosticsLogs
{
    /// <summary>
    /// TCP reachability of an endpoint for the collected logs (ncat.txt): one line per probe,
    /// telling whether TcpConnector opened a connection within the timeout.
    /// </summary>
    public static class PortChecker
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public static string Check(string host, int port, CancellationToken ct = default)
        {
            var watch = Stopwatch.StartNew();
            bool connected = !ct.IsCancellationRequested && new TcpConnector().TryConnect(host, port, (int)Timeout.TotalMilliseconds, null);
            return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {host}:{port} {(connected ? "connected" : "not reachable")} after {watch.ElapsedMilliseconds} ms{Environment.NewLine}";
        }
    }
}
