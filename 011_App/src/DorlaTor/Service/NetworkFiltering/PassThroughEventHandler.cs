/*
 * Filters network traffic by handling the callbacks of the nfapinet filter driver. Data passes
 * through unchanged, and a FilterRuleSet decides which TCP connections are closed and which
 * outgoing UDP datagrams are dropped. TCP is judged once, in tcpConnected, and its data is copied
 * from native memory and posted back as-is. For UDP, udpCreated records each socket's local
 * endpoint by id, udpSend reads it to evaluate every outgoing datagram, and udpClosed forgets it.
 * Most logging goes through lambdas, so formatting and process-name lookups run only at trace or
 * debug level.
 */
#region

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NLog;
using nfapinet;
using DorlaTor.Core;

#endregion

namespace DorlaTor.Service.NetworkFiltering
{
    public class PassThroughEventHandler : NF_EventHandler
    {
        /// <summary>
        /// Rule set whose TcpConnection and UdpConnection return true for traffic to block, and
        /// which hands back the matching rule (or null) for logging.
        /// </summary>
        private readonly FilterRuleSet _rules;
        public static readonly Logger Logger = LogManager.GetLogger("netfilter.access");

        /// <summary>
        /// Local endpoint of each open UDP socket, keyed by driver id, because udpSend receives
        /// only the remote address.
        /// </summary>
        private readonly Dictionary<ulong, IPEndPoint> localAddrByUdpId = new Dictionary<ulong, IPEndPoint>();

        public PassThroughEventHandler(FilterRuleSet rules)
        {
            _rules = rules;
        }

        public void threadStart()
        {
            Logger.Info("Network filtering thread started.");
        }

        public void threadEnd()
        {
            Logger.Info("Network filtering thread stopped.");
        }

        /// <summary>
        /// Leaves the request untouched; the allow or block decision waits until tcpConnected.
        /// </summary>
        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO connInfo)
        {
        }

        public void tcpConnected(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            FilterRule matchedRule;
            // A false result means allowed; when no rule matched, matchedRule is null and only the
            // trace line is written.
            if (!_rules.TcpConnection(ref connInfo, out matchedRule))
            {
                if (matchedRule != null && Logger.IsDebugEnabled)
                    Logger.Debug("ALLOWED " + GetTcpConnectionDetails(id, connInfo) + " - rule: " +
                                 (matchedRule != null ? RuleDescriber.Describe(matchedRule) : null));
                if (Logger.IsTraceEnabled) Logger.Trace(GetTcpConnectionDetails(id, connInfo));
                return;
            }
            if (Logger.IsDebugEnabled)
                Logger.Debug("BLOCKED " + GetTcpConnectionDetails(id, connInfo) + " - rule: " +
                             (matchedRule != null ? RuleDescriber.Describe(matchedRule) : null));
            // A blocked TCP connection is cut off by closing it through its driver id.
            NFAPI.nf_tcpClose(id);
        }

        public void tcpClosed(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            Logger.Trace(() =>
            {
                // Direction 1 is logged as inbound; any other value is logged as outbound.
                var s = connInfo.direction == 1 ? "[in]" : "[out]";
                return string.Format("TCP id={0} {1} closed", id, s);
            });
        }

        /// <summary>
        /// Pins the array so its address stays fixed while the driver reads it, then posts the
        /// bytes back unchanged; an empty array pins to a null pointer with length zero.
        /// </summary>
        public unsafe void tcpReceive(UInt64 id, byte[] buf)
        {
            fixed (byte* ptr = buf)
            {
                NFAPI.nf_tcpPostReceive(id, (IntPtr) ptr, buf.Length);
            }
        }

        public void tcpReceive(UInt64 id, IntPtr buf, int len)
        {
            Logger.Trace(() => "TCP id=" + id + " receive len=" + len);
            // Copies the native chunk into a managed array, which the pinning overload forwards
            // unmodified.
            var recvBuf = new byte[len];
            Marshal.Copy(buf, recvBuf, 0, len);
            tcpReceive(id, recvBuf);
        }

        public unsafe void tcpSend(UInt64 id, byte[] buf)
        {
            fixed (byte* ptr = buf)
            {
                NFAPI.nf_tcpPostSend(id, (IntPtr) ptr, buf.Length);
            }
        }

        public void tcpSend(UInt64 id, IntPtr buf, int len)
        {
            Logger.Trace(() => "TCP id=" + id + " send len=" + len);
            // Same copy-then-post path as tcpReceive, so outgoing TCP data is never altered.
            var sendBuf = new byte[len];
            Marshal.Copy(buf, sendBuf, 0, len);
            tcpSend(id, sendBuf);
        }

        public void tcpCanReceive(UInt64 id)
        {
        }

        public void tcpCanSend(UInt64 id)
        {
        }

        public void udpCreated(ulong id, NF_UDP_CONN_INFO connInfo)
        {
            // The raw address becomes a socket address and then an endpoint, the form that
            // UdpConnection takes in udpSend.
            var locAddr = NFUtil.convertToIpEndpoint(NFUtil.convertToSocketAddress(connInfo.localAddress));
            Logger.Trace(() =>
            {
                // The process lookup sits inside the lambda, so it only runs when trace logging is
                // enabled.
                var processName = NFAPI.nf_getProcessName(connInfo.processId);
                return string.Format("UDP id={0} socket created localAddr={1} pid={2} process: {3}",
                    id, locAddr, connInfo.processId, processName);
            });
            localAddrByUdpId[id] = locAddr;
        }

        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST connReq)
        {
            var pid = connReq.processId;
            Logger.Trace(() =>
                string.Format("UDP id={0} connect request pid={1} process: {2}",
                    id, pid, NFAPI.nf_getProcessName(pid)));
        }

        public void udpClosed(ulong id, NF_UDP_CONN_INFO connInfo)
        {
            Logger.Trace("UDP id=" + id + " socket closed");
            localAddrByUdpId.Remove(id);
        }

        public void udpReceive(UInt64 id, IntPtr remoteAddress,
            IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            Logger.Trace(() =>
            {
                var remoteAddr = NFUtil.convertToIpEndpoint(remoteAddress);
                return string.Format("UDP id={0} [in] len={1} <- {2}", id, len, remoteAddr);
            });
            // Incoming datagrams are not checked against the rules and are always passed on.
            NFAPI.nf_udpPostReceive(id, remoteAddress, buf, len, options);
        }

        public void udpSend(UInt64 id, IntPtr remoteAddress,
            IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            var s = string.Format("UDP id={0} [out] len={1} ", id, len);
            try
            {
                IPEndPoint locAddr = null;
                // An id never seen in udpCreated leaves locAddr null; that null goes to the rule
                // check and prints as empty in the log.
                localAddrByUdpId.TryGetValue(id, out locAddr);
                s += string.Format("{0} -> ", locAddr);
                var remAddr = NFUtil.convertToIpEndpoint(remoteAddress);
                s += remAddr;

                FilterRule matchedRule;
                var blocked = _rules.UdpConnection(locAddr, remAddr, out matchedRule);
                // A blocked datagram is only logged; nf_udpPostSend is skipped, so it is never
                // sent.
                if (blocked)
                {
                    Logger.Debug(() => "BLOCKED " + s + " - rule: " +
                                       (matchedRule != null ? RuleDescriber.Describe(matchedRule) : null));
                }
                else
                {
                    if (matchedRule != null)
                    {
                        Logger.Debug(() => "ALLOWED " + s + " - rule: " +
                                           (matchedRule != null ? RuleDescriber.Describe(matchedRule) : null));
                    }
                    else
                    {
                        Logger.Trace(s);
                    }
                    NFAPI.nf_udpPostSend(id, remoteAddress, buf, len, options);
                }
            }
            catch (Exception e)
            {
                // An exception from address conversion or rule matching lands here before the
                // post, so the datagram is not sent and only this warning remains.
                Logger.Warn(e, "Failed to analyse outgoing UDP datagram: " + s);
            }
        }

        public void udpCanReceive(UInt64 id)
        {
        }

        public void udpCanSend(UInt64 id)
        {
        }

        /// <summary>
        /// Any exception from the process lookup or address conversion falls back to question
        /// marks, so building a log line cannot throw out of a driver callback.
        /// </summary>
        private static string GetTcpConnectionDetails(UInt64 id, NF_TCP_CONN_INFO connInfo)
        {
            var s = connInfo.direction == 1 ? "[in]" : "[out]";
            try
            {
                var processName = NFAPI.nf_getProcessName(connInfo.processId);
                var localAddr = NFUtil.convertToIpEndpoint(connInfo.localAddress);
                var remAddr = NFUtil.convertToIpEndpoint(connInfo.remoteAddress);
                return string.Format("TCP id={0} {1} {2} <-> {3} pid={4} process: {5}",
                    id, s, localAddr, remAddr, connInfo.processId, processName);
            }
            catch
            {
                return string.Format("TCP id={0} {1} ? <-> ? pid={2}",
                    id, s, connInfo.processId);
            }
        }
    }
}
