/*
 * Clears the Windows DNS resolver cache by calling the native dnsapi.dll export through P/Invoke.
 */
using System.Runtime.InteropServices;

namespace DnsCache;

internal class ResolverCacheFlusher
{
    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern uint DnsFlushResolverCache();

    public static void Flush()
    {
        // The native call's uint result is discarded.
        DnsFlushResolverCache();
    }
}
