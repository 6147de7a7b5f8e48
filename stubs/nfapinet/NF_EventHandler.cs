// Stand-in for the NetFilter SDK's nfapinet binding (see nfapinet.csproj): the callback interface the
// driver calls for the flows it intercepts; the stand-in loads no driver, so nothing calls it.
using System;

namespace nfapinet
{
    /// <summary>The driver's callbacks for the flows it intercepts.</summary>
    public interface NF_EventHandler
    {
        void threadStart();
        void threadEnd();
        void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO connInfo);
        void tcpConnected(ulong id, NF_TCP_CONN_INFO connInfo);
        void tcpClosed(ulong id, NF_TCP_CONN_INFO connInfo);
        void tcpReceive(ulong id, IntPtr buf, int len);
        void tcpSend(ulong id, IntPtr buf, int len);
        void tcpCanReceive(ulong id);
        void tcpCanSend(ulong id);
        void udpCreated(ulong id, NF_UDP_CONN_INFO connInfo);
        void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST connReq);
        void udpClosed(ulong id, NF_UDP_CONN_INFO connInfo);
        void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen);
        void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen);
        void udpCanReceive(ulong id);
        void udpCanSend(ulong id);
    }
}
