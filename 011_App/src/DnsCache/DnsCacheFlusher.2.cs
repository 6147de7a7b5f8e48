namespace DnsCache
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Wraps the native resolver cache flush; its result code is ignored.
    /// </summary>
    internal class DnsCacheFlusher
    {
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern UInt32 DnsFlushResolverCache();

        public static void FlushCache()
        {
            // This flushes the DNS cache not only for the service, but for the entire machine
            DnsFlushResolverCache();
        }
    }
}
