/*
 * Exposes one static method that calls the Windows DNS client API to clear the local resolver
 * cache, ignoring its return value.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NativeInterop
{
    class DnsCacheFlusher
    {
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern uint DnsFlushResolverCache();
        public static void FlushDnsCache()
        {
            DnsFlushResolverCache();
        }
    }
}
