using System;
using DnsRedirection;
using NetworkFilterCache;
using NetworkFilterHost;
using nfapinet;

namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// The handler given to the NetFilter driver: passes every driver callback to the network
    /// filter handler that checks connections against the rule store, and holds that handler's DNS
    /// redirector for the rule manager.
    /// </summary>
    public class NetfilterEventHandlerProxy : NF_EventHandler
    {
        private readonly NetworkFilterHandler handler;

        public NetfilterEventHandlerProxy(FirewallRuleStore ruleStore)
        {
            // No process analyzer: outgoing UDP goes to the DNS redirector.
            handler = new NetworkFilterHandler(ruleStore, NFAPI.nfsdk_udpPostSend, null);
        }

        public DnsRedirector DnsRedirector => handler.GetDnsRedirector();

        public void threadStart() => handler.threadStart();

        public void threadEnd() => handler.threadEnd();

        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO connInfo) => handler.tcpConnectRequest(id, ref connInfo);

        public void tcpConnected(ulong id, NF_TCP_CONN_INFO connInfo) => handler.tcpConnected(id, connInfo);

        public void tcpClosed(ulong id, NF_TCP_CONN_INFO connInfo) => handler.tcpClosed(id, connInfo);

        public void tcpReceive(ulong id, IntPtr buf, int len) => handler.tcpReceive(id, buf, len);

        public void tcpSend(ulong id, IntPtr buf, int len) => handler.tcpSend(id, buf, len);

        public void tcpCanReceive(ulong id) => handler.tcpCanReceive(id);

        public void tcpCanSend(ulong id) => handler.tcpCanSend(id);

        public void udpCreated(ulong id, NF_UDP_CONN_INFO connInfo) => handler.udpCreated(id, connInfo);

        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST connReq) => handler.udpConnectRequest(id, ref connReq);

        public void udpClosed(ulong id, NF_UDP_CONN_INFO connInfo) => handler.udpClosed(id, connInfo);

        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen) =>
            handler.udpReceive(id, remoteAddress, buf, len, options, optionsLen);

        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen) =>
            handler.udpSend(id, remoteAddress, buf, len, options, optionsLen);

        public void udpCanReceive(ulong id) => handler.udpCanReceive(id);

        public void udpCanSend(ulong id) => handler.udpCanSend(id);
    }
}
