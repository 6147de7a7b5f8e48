namespace DnsCache
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Flushes DNS resolver cache using native Windows API.
    /// </summary>
    internal class DnsResolverCacheFlusher
    {
        [DllImport("dnsapi.dll")]
        private static extern uint DnsFlushResolverCache();

        public static void Flush()
        {
            // The native status code is ignored, so a failed flush goes unnoticed by callers.
            DnsFlushResolverCache();
        }
    }
}
