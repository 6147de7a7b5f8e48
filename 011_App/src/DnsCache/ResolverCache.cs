/*
 * Clears the Windows DNS resolver cache by calling DnsFlushResolverCache in dnsapi.dll through
 * P/Invoke.
 */
namespace DnsCache {
    using System.Runtime.InteropServices;

    internal class ResolverCache {

        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern uint FlushResolverCacheNative();

        public static void FlushCache() {
            FlushResolverCacheNative();
        }
    }
}
