/*
 * Clears the Windows DNS resolver cache through the native DnsFlushResolverCache export of
 * dnsapi.dll.
 */
using System.Runtime.InteropServices;

namespace DnsCache
{
    class DnsCacheFlusher
    {
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        static extern uint DnsFlushResolverCache();

        public static void Flush()
        {
            DnsFlushResolverCache();
        }
    }
}
