using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns; 
using Zenrora.CrossSolution.Misc;
using nfapinet;


namespace NetworkFilter
{


    public class NetworkFilterHandler : NF_EventHandler
    {
        readonly IFilterEngine _wdfController;
        
        readonly UdpRedirector _udpRedirector;

        public static readonly Logger logger = LogManager.GetLogger("netfilter.access");

        readonly SynchronizedMap<ulong, IPEndPoint> _udpSockets = new SynchronizedMap<ulong, IPEndPoint>();

        Dictionary<ulong, (IPAddress replaceTo, DomainName replaceFor)> _udpDnsReplaceList= new Dictionary<ulong, (IPAddress replaceTo, DomainName replaceFor)>();
        ReaderWriterLockSlim _udpDnsReplaceListlock = new ReaderWriterLockSlim();

        public NetworkFilterHandler(IFilterEngine wdfController)
        {
            _wdfController = wdfController;
            _udpRedirector = new UdpRedirector(new PayloadInjector(InjectPayload));
        }

        public UdpRedirector GetUdpRedirector()
        {
            return _udpRedirector;
        }

        public void threadStart()
        {
            logger.Info("Network filtering thread started.");
        }
        public void threadEnd()
        {
            logger.Info("Network filtering thread stopped.");
        }
        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO connInfo)
        {
        }
        public void tcpConnected(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            FilterRule matchedRule;
            // A false result means the connection is allowed; matchedRule can be null when no rule
            // matched.
            if (!_wdfController.ShouldInterceptSocket(ref connInfo, out matchedRule))
            {
                if (matchedRule != null && logger.IsDebugEnabled)
                {
                    logger.Debug("ALLOWED " + FormatTcpConnectionInfo(id, connInfo) + " - rule: " + (matchedRule != null ? RuleFormatter.Format(matchedRule) : null));
                }
                if (logger.IsTraceEnabled)
                {
                    logger.Trace("ALLOWED (no match) " + FormatTcpConnectionInfo(id, connInfo));
                }

                return;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("BLOCKED " + FormatTcpConnectionInfo(id, connInfo) + " - rule: " + (matchedRule != null ? RuleFormatter.Format(matchedRule) : null));
            }

            // Closing by id is how the TCP connection is blocked; returning without a close leaves
            // it open.
            NFAPI.nfsdk_tcpClose(id);
        }

        public void tcpClosed(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            logger.Trace(() =>
            {
                var dir = connInfo.direction == (byte)NF_DIRECTION.NF_D_IN ? "[in]" : "[out]";
                return $"TCP id={id} {dir} closed";
            });
        }
        public void tcpReceive(ulong id, IntPtr buf, int len)
        {
            logger.Trace(() => "TCP id=" + id + " receive len=" + len);
            // The native buffer is copied into managed memory before posting it again; the payload
            // itself is not changed.
            var newData = new byte[len];
            Marshal.Copy(buf, newData, 0, len);
            PostTcpReceive(id, newData);
        }
        public void PostTcpReceive(ulong id, byte[] data)
        {
            // fixed pins the array so the garbage collector cannot move it while the native call
            // reads the pointer. The pointer is valid only inside this block.
            unsafe
            {
                fixed (byte* ptr = data)
                {
                    NFAPI.nfsdk_tcpPostReceive(id, (IntPtr)(ptr), data.Length);
                }
            }
        }
        public void tcpSend(ulong id, IntPtr buf, int len)
        {
            logger.Trace(() => "TCP id=" + id + " send len=" + len);
            var newData = new byte[len];
            Marshal.Copy(buf, newData, 0, len);
            PostTcpSend(id, newData);
        }
        public void PostTcpSend(ulong id, byte[] data)
        {
            unsafe
            {
                fixed (byte* ptr = data)
                {
                    NFAPI.nfsdk_tcpPostSend(id, (IntPtr)(ptr), data.Length);
                }
            }
        }
        public void tcpCanReceive(ulong id)
        {
        }
        public void tcpCanSend(ulong id)
        {
        }
        /// <summary>
        /// This records the local endpoint per socket id, so that udpSend can report the source
        /// later. Errors are logged and not rethrown.
        /// </summary>
        public void udpCreated(ulong id, NF_UDP_CONN_INFO connInfo)
        {
            try
            {
                EndPoint locAddr = NFUtil.convertToIpEndpoint(connInfo.localAddress);
                logger.Debug(() =>
                {
                    var processName = NFAPI.nfsdk_getProcessName(connInfo.processId);
                    return $"UDP id={id} socket created localAddr={locAddr} pid={connInfo.processId} process: {processName}";
                });
                // The cast assumes the converted local address is an IPEndPoint; otherwise it
                // throws and is logged below.
                _udpSockets[id] = (IPEndPoint)locAddr;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to handle udpCreated");
            }
        }
        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST connReq)
        {
            var pid = connReq.processId;
            string processName = string.Empty;
            EndPoint remoteAddress = null;
            try
            {
                processName = NFAPI.nfsdk_getProcessName(pid);
                remoteAddress = NFUtil.convertToIpEndpoint(connReq.remoteAddress);
                logger.Debug(() => $"UDP id={id} connect request pid={pid} addr={remoteAddress} process: {processName}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to handle udpConnectRequest. pid={pid}, process={processName}");
            }
        }
        /// <summary>
        /// Both per-socket maps are cleared here, so a pending DNS replacement does not outlive its
        /// socket.
        /// </summary>
        public void udpClosed(ulong id, NF_UDP_CONN_INFO connInfo)
        {
            logger.Trace("UDP id=" + id + " socket closed");
            _udpSockets.Remove(id);
            _udpDnsReplaceListlock.EnterWriteLock();
            try
            {
                _udpDnsReplaceList.Remove(id);
            }
            finally
            {
                _udpDnsReplaceListlock.ExitWriteLock();
            }
        }
        /// <summary>
        /// On exit the datagram is either the rewritten DNS reply or the original one, posted
        /// exactly once.
        /// </summary>
        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            string answers = null;
            try
            {
                IPEndPoint remoteEndpoint = NFUtil.convertToIpEndpoint(remoteAddress);
                //remote address = in DNS packet sender (in our case remote address == ip address of DNS server)
                answers = null;
                if (remoteEndpoint.Port == 53)
                {
                    byte[] incomingData = packageToBytes(buf, len);
                    DnsMessage dnsMessage=null;
                    try
                    {
                         dnsMessage = DnsMessage.Parse(incomingData);
                         answers = String.Join(", ", dnsMessage.AnswerRecords.Select(r => $"{r.RecordClass} {r.Name}"));
                    }
                    catch (Exception)
                    {
                        // A reply that fails to parse still reaches the application unchanged,
                        // because dnsMessage stays null and the pending replacement for this
                        // socket is neither used nor removed.
                        logger.Debug($"DnsMessage.Parse can't parse data:{incomingData}");
                    }
                    
                    // The upgradeable read lock lets this path check for a pending replacement and
                    // then take the write lock to consume it. Only one thread at a time can hold
                    // an upgradeable lock.
                    _udpDnsReplaceListlock.EnterUpgradeableReadLock();
                    try
                    {
                        if (dnsMessage != null && _udpDnsReplaceList.ContainsKey(id))
                        {
                            bool inAnswers;
                            bool inQuestions;
                            // The domain is compared against the first question and the first
                            // answer only; a match at any later position is not detected.
                            inQuestions = dnsMessage.Questions?.FirstOrDefault()?.Name.Equals(_udpDnsReplaceList[id].replaceFor) == true;
                            inAnswers = dnsMessage.AnswerRecords?.FirstOrDefault()?.Name.Equals(_udpDnsReplaceList[id].replaceFor) == true;
                            // The write lock is taken inside the upgradeable read lock, so it must
                            // be released first, as the nested finally blocks do.
                            _udpDnsReplaceListlock.EnterWriteLock();
                            try
                            {


                                // A pending replacement is used at most once: it is removed
                                // whether or not the reply matched, so each replacement applies
                                // only to the first parseable reply on this socket after the
                                // query.
                                if (inQuestions || inAnswers)
                                {
                                    dnsMessage.ReturnCode = ARSoft.Tools.Net.Dns.ReturnCode.NoError;
                                    // All original answers are dropped and exactly one A record
                                    // with a 300-second TTL is added. The return code is forced to
                                    // NoError so that a failing lookup also resolves to the
                                    // configured address.
                                    dnsMessage.AnswerRecords?.Clear();
                                    dnsMessage.AnswerRecords ??= new List<DnsRecordBase>();
                                    dnsMessage.AnswerRecords.Add(new ARecord(_udpDnsReplaceList[id].replaceFor, 300, _udpDnsReplaceList[id].replaceTo));
                                    byte[] newData;
                                    dnsMessage.Encode(false, out newData);
                                    // The rewritten message is posted in place of the original
                                    // datagram, and the method returns before the original buffer
                                    // is posted. Posting both would give the application two
                                    // replies.
                                    var result = callWithPayload(bufData => udpPostReceive(id, remoteAddress, bufData, newData.Length, options), newData);

                                    logger.Debug(() => $"UDP id={id} [in] len={len} <- {remoteEndpoint} (Replace for {_udpDnsReplaceList[id].replaceFor}, IP: {_udpDnsReplaceList[id].replaceTo}), PostReceive: {result}, Found in Answers:{inAnswers} in Questions{inQuestions}");

                                    _udpDnsReplaceList.Remove(id);
                                    return;
                                }
                                else
                                {
                                    logger.Debug($"Both dnsMessage.Answers and dnsMessage.Questions doesn't contain information for domain {_udpDnsReplaceList[id].replaceFor} (id: {id})");
                                    _udpDnsReplaceList.Remove(id);
                                }
                            }
                            finally
                            {
                                _udpDnsReplaceListlock.ExitWriteLock();
                            }
                        }
                    }
                    finally
                    {
                        _udpDnsReplaceListlock.ExitUpgradeableReadLock();
                    }
                }
                else
                {
                    answers = "NOT DNS";
                }
                logger.Debug(() => $"UDP id={id} [in] len={len} <- {remoteEndpoint} , Answers: {answers}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to analyse incoming UDP datagram");
            }

          
            // This is reached for non-DNS traffic, unmatched replies, unparsable replies and after
            // any exception, so a received datagram is never dropped here.
            NFAPI.nfsdk_udpPostReceive(id, remoteAddress, buf, len, options);
        }

        private NF_STATUS udpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options)
        {
            return NFAPI.nfsdk_udpPostReceive(id, remoteAddress, buf, len, options);
        }
        /// <summary>
        /// This only logs port-53 traffic, and a parse failure is logged without throwing to the
        /// caller.
        /// </summary>
        static void logDns(IPEndPoint loc, IPEndPoint rem, byte[] payload, string message = null)
        {
            if (rem.Port != 53)
                return;
            string src = $"{loc.Address}:{loc.Port}";
            string dest = $"{rem.Address}:{rem.Port}";
            var a = message != null ? $"[{message}] " : string.Empty;
            try
            {
                var m = ARSoft.Tools.Net.Dns.DnsMessage.Parse(payload);
                logger.Info($"{a}DNS: {DnsLogFormatter.formatWithPort(loc, rem, true)}, {DnsLogFormatter.toShortString(m)}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to parse DNS message. Packet: " + src + " -> " + dest);
            }
        }
        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {            
            var s = $"UDP id={id} [out] len={len} ";
            try
            {
                IPEndPoint loc = null;
                // When udpCreated was not seen for this id, loc stays null. In that case logDns
                // would throw on loc, which is caught below and leaves the datagram unsent.
                _udpSockets.TryGetValue(id, ref loc);

                s += $"{loc} -> ";
                IPEndPoint remote = NFUtil.convertToIpEndpoint(NFUtil.convertToAddressBytes(remoteAddress));
                s += remote;
                if (remote.Port == 53)
                {
                    byte[] payload = packageToBytes(buf, len);
                    logDns(loc, remote, payload, "udpSend");                    
                    // A non-DNS payload sent to port 53 throws here, and the outer catch then
                    // drops the datagram without posting it.
                    ARSoft.Tools.Net.Dns.DnsMessage dnsMessage = ARSoft.Tools.Net.Dns.DnsMessage.Parse(payload);
                    s += string.Join(", ", dnsMessage.Questions.Select(q => $"{q.RecordClass} {q.Name}"));

                    // Names are compared as strings, so case and trailing-dot differences decide
                    // the match. Only the first matching rule and question are recorded, and the
                    // query itself is sent unchanged.
                    foreach (var replaceData in _wdfController.GetDnsReplaces().OfType<DnsReplaceRule>())
                    {
                        foreach (var el in dnsMessage.Questions)
                        {
                            if (el.Name.ToString().Equals(replaceData.GetDomainNameFor().ToString()))
                            {
                                logger.Debug($"...Found DnsReplace matches for {el.Name}, trying replace IP with {replaceData.Address}");
                                _udpDnsReplaceListlock.EnterWriteLock();
                                try
                                {
                                    // This entry is keyed by socket id, so a second matching query
                                    // on the same socket before a reply arrives overwrites the
                                    // first one.
                                    _udpDnsReplaceList[id] = (replaceData.Address, el.Name);
                                }
                                finally
                                {
                                    _udpDnsReplaceListlock.ExitWriteLock();
                                }
                                // A matched DNS query bypasses both the UDP redirector and the
                                // allow/block rules.
                                NFAPI.nfsdk_udpPostSend(id, remoteAddress, buf, len, options);
                                return;
                                
                            }
                        }
                    }
                }

                // When the redirector takes the packet, it is not posted here; sending or
                // answering it is left to the redirector, which can inject replies through
                // InjectPayload.
                if (_udpRedirector.HandlePacket(id, loc, remote, packageToBytes(buf, len), packageToBytes(options, optionsLen)))
                {
                    logger.Debug("UDP packet processed by UdpRedirector");
                    return;
                }

                FilterRule matchedRule;
                if (!_wdfController.ShouldInterceptUdp(loc, remote, out matchedRule))
                {
                    if (matchedRule != null)
                    {
                        logger.Debug(() => "ALLOWED " + s + " - rule: " + (matchedRule != null ? RuleFormatter.Format(matchedRule) : null));
                    }
                    else
                    {
                        logger.Debug("ALLOWED (no match) " + s);
                    }
                    NFAPI.nfsdk_udpPostSend(id, remoteAddress, buf, len, options);
                    return;
                }
                // A blocked datagram is dropped by simply not posting it; the driver needs no
                // explicit drop call.
                logger.Debug(() => "BLOCKED " + s + " - rule: " + (matchedRule != null ? RuleFormatter.Format(matchedRule) : null));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to analyse outgoing UDP datagram: " + s);
            }
        }
        
        /// <summary>
        /// Memory comes from the unmanaged heap and the caller must free it with FreeHGlobal. An
        /// empty source still gets an allocation, but nothing is copied into it.
        /// </summary>
        private static IntPtr AllocSourceData(byte[] source)
        {
            var dataPtr = Marshal.AllocHGlobal(source.Length);
            if (source.Length > 0)
                Marshal.Copy(source, 0, dataPtr, source.Length);
            return dataPtr;
        }
        /// <summary>
        /// The three unmanaged buffers are nested so that each one is freed even if a later
        /// allocation or the call itself throws. The pointers are valid only during func.
        /// </summary>
        private NF_STATUS callWithAddressAndPayload(Func<IntPtr, IntPtr, IntPtr, NF_STATUS> func, byte[] payload, IPEndPoint address, byte[] options)
        {
            IntPtr payloadPtr = IntPtr.Zero;
            try
            {
                payloadPtr = AllocSourceData(payload);
                IntPtr address_ptr = IntPtr.Zero;
                try
                {
                    address_ptr = AllocSourceData(NFUtil.convertToAddressBytes(address));
                    var optionsPtr = IntPtr.Zero;
                    try
                    {
                        optionsPtr = AllocSourceData(options);
                        return func(address_ptr, payloadPtr, optionsPtr);
                    }
                    finally
                    {
                        if (optionsPtr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(optionsPtr);
                        }
                    }
                }
                finally
                {
                    if (address_ptr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(address_ptr);
                    }
                }
            }
            finally
            {
                if (payloadPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(payloadPtr);
                }
            }
        }
        /// <summary>
        /// The buffer is freed as soon as func returns, so func must not keep the pointer.
        /// </summary>
        private NF_STATUS callWithPayload(Func<IntPtr, NF_STATUS> func, byte[] payload)
        {
            IntPtr payloadPtr = IntPtr.Zero;
            try
            {
                payloadPtr = Marshal.AllocHGlobal(payload.Length);
                Marshal.Copy(payload, 0, payloadPtr, payload.Length);
                return func(payloadPtr);
            }
            finally
            {
                if (payloadPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(payloadPtr);
                }
            }
        }
        public void udpCanReceive(ulong id)
        {
        }
        public void udpCanSend(ulong id)
        {
        }
        
        static string FormatTcpConnectionInfo(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            string dir = connInfo.direction == (byte)NF_DIRECTION.NF_D_IN ? "[in]" : "[out]";
            try
            {
                var processName = NFAPI.nfsdk_getProcessName(connInfo.processId);
                var localAddr = NFUtil.convertToIpEndpoint(connInfo.localAddress);
                var remoteAddr = NFUtil.convertToIpEndpoint(connInfo.remoteAddress);
                return $"TCP id={id} {dir} {localAddr} <-> {remoteAddr} pid={connInfo.processId} process: {processName}";
            }
            catch
            {
                return $"TCP id={id} {dir} ? <-> ? pid={connInfo.processId}";
            }
        }

        private static byte[] packageToBytes(IntPtr buf, int len)
        {
            byte[] data = new byte[len];
            Marshal.Copy(buf, data, 0, len);
            return data;
        }

        /// <summary>
        /// The payload is posted as if it had been received on socket id from address; this is the
        /// injector given to UdpRedirector. A non-success status is logged and returned as false.
        /// </summary>
        private bool InjectPayload(ulong id, IPEndPoint address, byte[] payload, byte[] options)
        {
            var status = callWithAddressAndPayload((addressPtr, dataPtr, optionsPtr) => NFAPI.nfsdk_udpPostReceive(id, addressPtr, dataPtr, payload.Length, optionsPtr), payload, address, options);
            if (status != NF_STATUS.NF_STATUS_SUCCESS)
            {
                logger.Warn($"Injection of payload failed with status {status}, " + $"id={id}, {DnsLogFormatter.formatAddress(address, false, "<null>")}, Payload length = {payload.Length}");
                return false;
            }
            return true;
        }
    }
}

namespace FilterFlags
{
    /// <summary>
    /// Two flags become bits: Enabled is 0x01 and Verbose is 0x02. For example, both true gives
    /// 0x03, and the defaults give 0x01.
    /// </summary>
    public class FilterOptions
    {
        public readonly bool Enabled, Verbose;
        public FilterOptions(bool cacheEnabled = true, bool logEntries = false)
        {
            this.Enabled = cacheEnabled;
            this.Verbose = logEntries;
        }
        internal uint ToBitmask()
        {
            var m = (uint)0;
            if (Enabled)
                m |= 0x01;
            if (Verbose)
                m |= 0x02;
            return m;

        }
    }
}
