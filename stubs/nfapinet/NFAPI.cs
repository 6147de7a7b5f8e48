// Stand-in for the NetFilter SDK's nfapinet binding (see nfapinet.csproj): no driver is loaded, so
// nothing is filtered; calls answer as a driver that is not there would.
using System;

namespace nfapinet
{
    public static class NFAPI
    {
        /// <summary>Whether TCP flows go through the SDK's protocol filters.</summary>
        public static bool ProxyToProtocolFiltersTcp { get; set; }

        /// <summary>Whether UDP flows go through the SDK's protocol filters.</summary>
        public static bool ProxyToProtocolFiltersUdp { get; set; }

        /// <summary>
        /// Starts the driver named <paramref name="driverName"/> and attaches the handler. Without
        /// the driver this reports the failure through <paramref name="onFailure"/> and answers
        /// NF_STATUS_NOT_INITIALIZED.
        /// </summary>
        public static NF_STATUS nfsdk_init(string driverName, NF_EventHandler handler, Action<string> startDriver,
            Action<Exception, NF_STATUS> onFailure)
        {
            const NF_STATUS status = NF_STATUS.NF_STATUS_NOT_INITIALIZED;
            onFailure?.Invoke(new InvalidOperationException($"The {driverName} driver is not available."), status);
            return status;
        }

        /// <summary>Detaches from the driver.</summary>
        public static void nfsdk_free()
        {
        }

        public static NF_STATUS nfsdk_setRulesEx(NF_RULE_EX[] rules) => NF_STATUS.NF_STATUS_NOT_INITIALIZED;

        public static void nfsdk_clearUdpHashes()
        {
        }

        public static string nfsdk_getProcessName(uint processId) => nf_getProcessName(processId);

        public static string nf_getProcessName(uint processId) => string.Empty;

        public static NF_STATUS nfsdk_tcpClose(ulong id) => nf_tcpClose(id);

        public static NF_STATUS nfsdk_tcpPostReceive(ulong id, IntPtr buf, int len) => nf_tcpPostReceive(id, buf, len);

        public static NF_STATUS nfsdk_tcpPostSend(ulong id, IntPtr buf, int len) => nf_tcpPostSend(id, buf, len);

        public static NF_STATUS nfsdk_udpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) =>
            nf_udpPostReceive(id, remoteAddress, buf, len, options);

        public static NF_STATUS nfsdk_udpPostSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) =>
            nf_udpPostSend(id, remoteAddress, buf, len, options);

        public static NF_STATUS nf_tcpClose(ulong id) => NF_STATUS.NF_STATUS_NOT_INITIALIZED;

        public static NF_STATUS nf_tcpPostReceive(ulong id, IntPtr buf, int len) => NF_STATUS.NF_STATUS_NOT_INITIALIZED;

        public static NF_STATUS nf_tcpPostSend(ulong id, IntPtr buf, int len) => NF_STATUS.NF_STATUS_NOT_INITIALIZED;

        public static NF_STATUS nf_udpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) =>
            NF_STATUS.NF_STATUS_NOT_INITIALIZED;

        public static NF_STATUS nf_udpPostSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) =>
            NF_STATUS.NF_STATUS_NOT_INITIALIZED;
    }
}
