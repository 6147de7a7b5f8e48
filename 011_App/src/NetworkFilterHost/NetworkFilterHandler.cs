using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;
using Zenrora.CrossSolution.Misc;
using nfapinet;
using ARecordTypes;
using DhcpRouteCleanup;
using DhcpSignals;
using DnsLogging;
using DnsMessaging;
using DnsNames;
using DnsQuestions;
using DnsRecordModel;
using DnsRedirection;
using DnsReplaceRules;
using FirewallRuleParsing;
using NetworkFilterCache;
using NetworkFilterRules;
using PacketHandling;
using RuleExtensions;
using ChinaProbeResults;
using ApplyResult = global::PacketHandling.InjectionResult;

namespace NetworkFilterHost
{
    public class NetworkFilterHandler : NF_EventHandler
    {
        private readonly FirewallRuleStore _hostFirewallRulesController;
        private readonly DnsRedirector _dnsRedirector;
        private readonly Func<ulong, nint, nint, int, nint, NF_STATUS> _udpPostSend;
        private readonly Func<ulong, IPEndPoint, IPEndPoint, byte[], byte[], bool> _processAnalyzer;
        public static readonly Logger Log = LogManager.GetLogger("netfilter");

        private readonly SynchronizedMap<ulong, IPEndPoint> _socketToProcessMap = new();
        private readonly SynchronizedMap<ulong, uint> _socketToProcessIdMap = new();
        private readonly Dictionary<ulong, (IPAddress, DnsName)> _socketToReplaceMap = [];
        private readonly ReaderWriterLockSlim _socketReplaceMapLock = new();
        private DhcpFilter? _dhcpFilter;
        private DhcpRegistryWatcher? _dhcpRegistryWatcher;

        internal NetworkFilterHandler(FirewallRuleStore hostFirewallRulesController, Func<ulong, nint, nint, int, nint, NF_STATUS> udpPostSend,
                            Func<ulong, IPEndPoint, IPEndPoint, byte[], byte[], bool> processAnalyzer)
        {
            _hostFirewallRulesController = hostFirewallRulesController;
            _udpPostSend = udpPostSend ?? throw new ArgumentNullException(nameof(udpPostSend));
            _dnsRedirector = new DnsRedirector(new PacketHandler(DnsInject));
            // Without a supplied analyzer, outgoing UDP goes to the DNS redirector's HandleQuery.
            // The redirector is built here with DnsInject, so its injected replies use this
            // handler's post path.
            _processAnalyzer = processAnalyzer ?? new Func<ulong, IPEndPoint, IPEndPoint, byte[], byte[], bool>(_dnsRedirector.HandleQuery);
            InitDhcp();
            InitProcessing();
        }

        public DnsRedirector GetDnsRedirector()
        {
            return _dnsRedirector;
        }

        public void threadStart()
        {
            Log.Info("Network filtering thread started.");
        }

        public void threadEnd()
        {
            Log.Info("Network filtering thread stopped.");
        }

        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO connInfo)
        {
        }

        public void tcpConnected(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            // TryMatchTcpConnection returns true only for a blocking match. A false result with a
            // non-null rule means an allow rule matched.
            if (!_hostFirewallRulesController.TryMatchTcpConnection(ref connInfo, out var matchedRule))
            {
                if (matchedRule != null && Log.IsTraceEnabled)
                    Log.Trace($"ALLOWED {StartPointFormatTCP(id, connInfo)} - rule: {matchedRule?.ToLogString()}");
                else if (Log.IsTraceEnabled)
                    Log.Trace($"ALLOWED (no match) {StartPointFormatTCP(id, connInfo)}");
                return;
            }

            if (Log.IsTraceEnabled)
                Log.Trace($"BLOCKED {StartPointFormatTCP(id, connInfo)} - rule: {matchedRule?.ToLogString()}");
            // A blocked TCP connection is closed after it has already connected, not refused at
            // the connect request.
            NFAPI.nfsdk_tcpClose(id);
        }

        public void tcpClosed(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            Log.Trace(() => $"TCP id={id} {(connInfo.direction == 1 ? "[in]" : "[out]")} closed");
        }

        public void tcpReceive(ulong id, IntPtr buf, int len)
        {
            Log.Trace(() => "TCP id=" + id + " receive len=" + len);
            // The native buffer is copied into managed memory and posted back unchanged. TCP data
            // is only logged, never filtered.
            var temp = new byte[len];
            Marshal.Copy(buf, temp, 0, len);
            TcpPostReceive(id, temp);
        }

        public unsafe void TcpPostReceive(ulong id, byte[] buffer)
        {
            // The array is pinned only for the duration of the native call, so
            // nfsdk_tcpPostReceive must not keep the pointer afterwards.
            fixed (byte* p = buffer)
                NFAPI.nfsdk_tcpPostReceive(id, (IntPtr)p, buffer.Length);
        }

        public void tcpSend(ulong id, IntPtr buf, int len)
        {
            Log.Trace(() => "TCP id=" + id + " send len=" + len);
            var temp = new byte[len];
            Marshal.Copy(buf, temp, 0, len);
            TcpPostSend(id, temp);
        }

        public unsafe void TcpPostSend(ulong id, byte[] buffer)
        {
            fixed (byte* p = buffer)
                NFAPI.nfsdk_tcpPostSend(id, (IntPtr)p, buffer.Length);
        }

        public void tcpCanReceive(ulong id)
        {
        }

        public void tcpCanSend(ulong id)
        {
        }

        public void udpCreated(ulong id, NF_UDP_CONN_INFO connInfo)
        {
            try
            {
                // write socket to process mapping
                var locAddr = NFUtil.convertToIpEndpoint(connInfo.localAddress);
                Log.Trace(() =>
                {
                    // The process name lookup runs inside the lambda, so it happens only when
                    // trace logging is enabled.
                    var processName = NFAPI.nfsdk_getProcessName(connInfo.processId);
                    return $"UDP id={id} socket created localAddr={locAddr} pid={connInfo.processId} process: {processName}";
                });
                // Registration records both the local endpoint and the pid under the socket id.
                // udpSend and udpReceive rely on this map, and fall back to a null endpoint and
                // pid 0 when an id is missing.
                RegisterUdpSocket(id, locAddr, connInfo.processId);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to handle udpCreated");
            }
        }

        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST connReq)
        {
            var pid = connReq.processId;
            var processName = string.Empty;
            try
            {
                processName = NFAPI.nfsdk_getProcessName(pid);

                var remoteAddress = NFUtil.convertToIpEndpoint(connReq.remoteAddress);
                Log.Trace(() => $"UDP id={id} connect request pid={pid} addr={remoteAddress} process: {processName}");
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to handle udpConnectRequest. pid={pid}, process={processName}");
            }
        }

        public void udpClosed(ulong id, NF_UDP_CONN_INFO connInfo)
        {
            Log.Trace("UDP id=" + id + " socket closed");

            // Clearing the pending replacement on close keeps a reused socket id from inheriting
            // another socket's DNS override.
            _socketToProcessMap.Remove(id);
            _socketToProcessIdMap.Remove(id);
            _socketReplaceMapLock.EnterWriteLock();
            try
            {
                _socketToReplaceMap.Remove(id);
            }
            finally
            {
                _socketReplaceMapLock.ExitWriteLock();
            }
        }

        public void udpReceive(ulong id, nint remoteAddress, nint buf, int len, nint options, int optionsLen)
        {
            try
            {
                var remoteEndpoint = NFUtil.convertToIpEndpoint(remoteAddress);

                IPEndPoint? localEndpoint = null;
                _socketToProcessMap.TryGetValue(id, out localEndpoint);

                try
                {
                    // CheckDhcp is [Conditional]. Without DHCP_FILTERING the whole call, including
                    // the two ToByteArray copies in its arguments, is removed at compile time.
                    // When filtering is on, EarlyReturnException means the DHCP filter took the
                    // packet, and the original is not posted.
                    CheckDhcp(id, localEndpoint, remoteEndpoint, ToByteArray(buf, len), ToByteArray(options, optionsLen));
                }
                catch (EarlyReturnException)
                {
                    Log.Trace("UDP packet processed by DHCP filter");
                    return;
                }

                // A true result means the redirector owns this reply. It is dropped here, and
                // nfsdk_udpPostReceive is never reached for it.
                if (_dnsRedirector.ShouldRedirect(id, localEndpoint, remoteEndpoint, ToByteArray(buf, len), ToByteArray(options, optionsLen)))
                {
                    Log.Trace($"UDP id={id} response packet coming from {remoteEndpoint} was dropped by DNS redirector");
                    return;
                }

                string? answers = null;

                // The remote endpoint of an inbound datagram is its source, so this matches
                // replies coming from port 53.
                if (remoteEndpoint.Port == 53)  // inspect ANY DNS traffic
                {
                    var data = ToByteArray(buf, len);

                    DnsMessage? msg = null;
                    try
                    {
                        msg = DnsMessage.Parse(data);

                        answers = string.Join(", ", msg.Answers.Select(r => $"{r.RecordClass} {r.OwnerName}"));
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "DnsMessage.Parse can't parse data: " + DnsFormatter.FormatHexDump(data));
                    }
                    // Check if the socket belongs to a process we managed to replace Host record for
                    _socketReplaceMapLock.EnterUpgradeableReadLock();
                    try
                    {
                        if (msg is not null && _socketToReplaceMap.ContainsKey(id))
                        {
                            // Only the first question and the first answer are compared against
                            // the pending name. ?? false turns absent sections into a non-match.
                            var qOk = msg.Questions?.FirstOrDefault()?.Name.Equals(_socketToReplaceMap[id].Item2) ?? false;
                            var ansOk = msg.Answers?.FirstOrDefault()?.OwnerName.Equals(_socketToReplaceMap[id].Item2) ?? false;

                            _socketReplaceMapLock.EnterWriteLock();
                            try
                            {
                                (var newIp, var replaceName) = _socketToReplaceMap[id];
                                var firstQuestion = msg.Questions?.FirstOrDefault();
                                // A synthetic answer is built only when the first question names
                                // the pending domain and its type is A. Otherwise the pending
                                // entry is dropped in the else branch and the original reply goes
                                // through unchanged.
                                if (qOk && firstQuestion?.Type == RecordType.A && firstQuestion?.Class == RecordType.A)
                                {
                                    msg.SetResponseCode(DnsExtractStatus.NoError);
                                    msg.Answers?.Clear();
                                    if (msg.Answers == null)
                                        msg.SetAnswers(new List<DnsResourceRecord>());
                                    msg.Authorities?.Clear();
                                    msg.Additionals?.Clear();
                                    // The injected A record carries a 300-second TTL (five
                                    // minutes), whatever TTL the real reply had.
                                    msg.Answers.Add(new ARecord(replaceName, 300u, newIp));
                                    // newData is passed as the payload length because the rebuilt
                                    // message can differ in size from the received len.
                                    msg.ToBytes(false, out var newData);

                                    var postStatus = InjectDatagram(
                                        bufData => udpPostReceive(id, remoteAddress, bufData, newData.Length, options), newData);
                                    Log.Info($"UDP id={id} [in] len={len} <- {remoteEndpoint} " +
                                          $"(Replace for {replaceName}, IP: {newIp}, " +
                                          $"ttl=300, " +
                                          $"extractStatus=0x{msg.NativeStatus:X8}), " +
                                          $"PostReceive: {postStatus}, " +
                                          $"Found in Answers:{ansOk} in Questions:{qOk}");

                                    // Each pending replacement is consumed by the first DNS reply
                                    // on the socket, whether or not injection succeeds. A later
                                    // reply on the same socket is only rewritten if udpSend
                                    // records a new entry.
                                    _socketToReplaceMap.Remove(id);
                                    if (postStatus != NF_STATUS.NF_STATUS_SUCCESS)
                                    {
                                        Log.Warn($"UDP id={id} substituted reply post failed with {postStatus}; " +
                                              $"posting original reply.");
                                    }
                                    else
                                    {
                                        // This return is what suppresses the original reply. If
                                        // injection fails, execution falls through to the final
                                        // post, so the client still gets the unmodified answer.
                                        return;
                                    }
                                }
                                else
                                {
                                    if (qOk || ansOk)
                                    {
                                        Log.Info($"Replace rule skipped for {replaceName}: " +
                                              $"question type is not A (id: {id})");
                                    }
                                    else
                                    {
                                        Log.Info($"Replace rule skipped for {replaceName}: " +
                                              $"name absent from both questions and answers (id: {id})");
                                    }
                                    // The entry is cleared even when nothing was replaced, so a
                                    // stale pending name cannot apply to a later reply.
                                    _socketToReplaceMap.Remove(id);
                                }
                            }
                            finally
                            {
                                _socketReplaceMapLock.ExitWriteLock();
                            }

                        }
                    }
                    finally
                    {
                        _socketReplaceMapLock.ExitUpgradeableReadLock();
                    }
                }
                else
                {
                    answers = "NOT DNS";
                }

                Log.Trace(() => $"UDP id={id} [in] len={len} <- {remoteEndpoint} , Answers: {answers}");
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to analyse incoming UDP datagram. id={id}");
            }
            // This line sits outside the try, so an exception during analysis still forwards the
            // original datagram. Only the explicit returns above (DHCP consumed, redirector drop,
            // successful substitution) stop it.
            NFAPI.nfsdk_udpPostReceive(id, remoteAddress, buf, len, options);
        }

        private NF_STATUS udpPostReceive(ulong id, nint addressPtr, nint dataPtr, int dataLen, nint optionsPtr)
        {
            return NFAPI.nfsdk_udpPostReceive(id, addressPtr, dataPtr, dataLen, optionsPtr);
        }

        private static void dumpDnsPacket(IPEndPoint? local, IPEndPoint destination, byte[] dataPayload, string? source = null)
        {
            // Only packets whose destination is port 53 are dumped. Parse errors are logged and
            // swallowed, so the caller always continues.
            if (destination.Port != 53)
                return;

            var srcEndpoint = $"{local?.Address}:{local?.Port}";
            var dstEndpoint = $"{destination.Address}:{destination.Port}";
            var src = source != null ? $"[{source}] " : string.Empty;

            try
            {
                var dnsMessage = DnsMessage.Parse(dataPayload);

                Log.Info($"{src}DNS: {DnsFormatter.FormatFlow(local, destination, true, false)}, " +
                         $"{DnsFormatter.FormatDnsMessage(dnsMessage)}");
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to parse DNS message. Packet: {srcEndpoint} -> {dstEndpoint}");
            }
        }

        // usermode filtering logic
        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            // process part
            var packetSummary = $"UDP id={id} [out] len={len} ";
            try
            {
                IPEndPoint? localEndpoint = null;
                _socketToProcessMap.TryGetValue(id, out localEndpoint);

                uint processId = 0;
                _socketToProcessIdMap.TryGetValue(id, out processId);

                // message part
                packetSummary += $"{localEndpoint} -> ";
                var remoteEndpoint = NFUtil.convertToIpEndpoint(NFUtil.convertToAddressBytes(remoteAddress));
                packetSummary += $"{remoteEndpoint}";

                // For traffic that is neither DNS nor on a protected port, a set flag bit in the
                // options drops the datagram silently: it is not posted and no rule is consulted.
                if (remoteEndpoint.Port != 53 && !FirewallRuleParser.IsProtectedPort(remoteEndpoint.Port) && IsOptionFlagSet(options))
                {
                    Log.Trace(() => $"[HostFirewall] BLOCKED outbound UDP id={id} {packetSummary}");
                    return;
                }

                if (remoteEndpoint.Port == 53)
                {
                    var data = ToByteArray(buf, len);

                    dumpDnsPacket(localEndpoint, remoteEndpoint, data, "udpSend");

                    DnsMessage? msg = null;
                    try
                    {
                        msg = DnsMessage.Parse(data);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, $"Failed to parse outgoing DNS query, forwarding without inspection. {packetSummary}");
                    }

                    if (msg is not null)
                    {
                        packetSummary += string.Join(", ", msg.Questions.Select(q => $"{q.Class} {q.Name}"));
                    }

                    // A DNS query whose options carry the flag bit is dropped after being logged,
                    // before any replace rule or the analyzer sees it.
                    if (IsOptionFlagSet(options))
                    {
                        Log.Info(() => $"[DNS] Dropping query marked NF_BLOCK by swg. id={id} {packetSummary}");
                        return;
                    }

                    if (msg is not null)
                    {
                        foreach (var dnsReplace in _hostFirewallRulesController.RulesArray().OfType<DnsReplaceRule>())
                        {
                            foreach (var qMsg in msg.Questions)
                            {
                                if (qMsg.Name.Equals(dnsReplace.GetDomainName()))
                                {
                                    Log.Trace($"...Found DnsReplace matches for {qMsg.Name}, trying replace IP with {dnsReplace.GetIpAddress()}");
                                    _socketReplaceMapLock.EnterWriteLock();
                                    try
                                    {
                                        // The pending replacement must be recorded before the
                                        // query is forwarded, so it is in place when udpReceive
                                        // sees the reply for the same socket id. A second matching
                                        // query on the socket overwrites the earlier entry.
                                        _socketToReplaceMap[id] = (dnsReplace.GetIpAddress(), qMsg.Name);
                                    }
                                    finally
                                    {
                                        _socketReplaceMapLock.ExitWriteLock();
                                    }
                                    // Queries that match a replace rule are forwarded directly and
                                    // skip both the process analyzer and host firewall matching.
                                    // The first matching rule and question wins.
                                    _udpPostSend(id, remoteAddress, buf, len, options);
                                    return;
                                }
                            }
                        }
                    }
                }

                // A true result means the analyzer consumed the datagram, so it is neither
                // firewall-checked nor posted here.
                if (_processAnalyzer(id, localEndpoint, remoteEndpoint, ToByteArray(buf, len), ToByteArray(options, optionsLen)))
                {
                    Log.Trace($"UDP id={id} packet processed by DNS redirector");
                    return;
                }

                // TryMatchUdpEndpoint returns true to block. On false, matchedRule may still be
                // set by an allow rule, or it may be null when no rule matched.
                if (!_hostFirewallRulesController.TryMatchUdpEndpoint(localEndpoint, remoteEndpoint, processId, out var matchedRule))
                {

                    if (matchedRule != null)
                        Log.Trace(() => $"ALLOWED id={id} {packetSummary} - rule: {matchedRule?.ToLogString()}");
                    else
                        Log.Trace($"ALLOWED (no match) id={id}" + packetSummary);

                    // Allowed datagrams are posted through the injected _udpPostSend delegate.
                    // Blocked ones are simply not posted, which drops them.
                    _udpPostSend(id, remoteAddress, buf, len, options);
                }
                else
                {
                    Log.Trace(() => $"BLOCKED id={id} {packetSummary} - rule: {matchedRule?.ToLogString()}");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to analyse outgoing UDP datagram: {packetSummary}");
            }
        }

        private static IntPtr AllocCopy(byte[] src)
        {
            // AllocHGlobal is called even for an empty array, which gives a pointer the callers
            // still free. The copy is skipped because there is nothing to copy.
            var ptr = Marshal.AllocHGlobal(src.Length);
            if (src.Length > 0)
                Marshal.Copy(src, 0, ptr, src.Length);
            return ptr;
        }

        /// <summary>
        /// The three buffers are freed in reverse order of allocation, each in its own finally
        /// block, so a failure in any allocation still releases the earlier ones. They are freed as
        /// soon as postReceive returns, so the native side must have copied them by then.
        /// </summary>
        private NF_STATUS InjectDatagram(
            Func<IntPtr, IntPtr, IntPtr, NF_STATUS> postReceive,
            byte[] data, IPEndPoint remote, byte[] options)
        {
            var dataPtr = IntPtr.Zero;
            try
            {
                dataPtr = AllocCopy(data);
                var addrPtr = IntPtr.Zero;
                try
                {
                    addrPtr = AllocCopy(NFUtil.convertToAddressBytes(remote));
                    var optsPtr = IntPtr.Zero;
                    try
                    {
                        optsPtr = AllocCopy(options);
                        return postReceive(addrPtr, dataPtr, optsPtr);
                    }
                    finally { if (optsPtr != IntPtr.Zero) Marshal.FreeHGlobal(optsPtr); }
                }
                finally { if (addrPtr != IntPtr.Zero) Marshal.FreeHGlobal(addrPtr); }
            }
            finally { if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr); }
        }

        /// <summary>
        /// The caller's delegate supplies the address and options pointers. Only the data buffer is
        /// owned and freed here.
        /// </summary>
        private NF_STATUS InjectDatagram(Func<IntPtr, NF_STATUS> postReceive, byte[] data)
        {
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                dataPtr = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, dataPtr, data.Length);

                return postReceive(dataPtr);
            }
            finally
            {
                if (dataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(dataPtr);
            }
        }

        public void udpCanReceive(ulong id)
        {
        }

        public void udpCanSend(ulong id)
        {
        }

        /// <summary>
        /// Calls to [Conditional] methods are removed unless the symbol is defined, so the watcher
        /// and the filter stay null in builds without it.
        /// </summary>
        [Conditional("DHCP_REGISTRY_BASED_PROCESSING")]
        void InitDhcp()
        {
            _dhcpRegistryWatcher = new DhcpRegistryWatcher();
            _dhcpRegistryWatcher.StartWatching();
        }

        [Conditional("DHCP_FILTERING")]
        void InitProcessing()
        {
            _dhcpFilter = new DhcpFilter(new PacketHandler(DhcpInject));
            _dhcpFilter.Enable();
        }

        [Conditional("DHCP_FILTERING")]
        private void CheckDhcp(ulong id, IPEndPoint? local, IPEndPoint remote, byte[] data, byte[] options)
        {
            // The null-forgiving operator relies on InitProcessing having run, and both are
            // compiled under the same DHCP_FILTERING symbol.
            if (_dhcpFilter!.FilterOffer(id, local, remote, data, options))
            {
                throw new EarlyReturnException();
            }
        }

        internal void RegisterUdpSocket(ulong id, IPEndPoint endpoint, uint pid)
        {
            _socketToProcessMap[id] = endpoint;
            _socketToProcessIdMap[id] = pid;
        }

        internal static bool IsOptionFlagSet(nint options)
        {
            // A null options pointer reads as "flag not set", so datagrams without options are
            // never dropped by the flag checks.
            if (options == IntPtr.Zero)
                return false;

            // Only bit 0 of NF_UDP_OPTIONS.flags is tested. Other bits are ignored.
            return (Marshal.PtrToStructure<NF_UDP_OPTIONS>(options).flags & 1u) != 0u;
        }

        private static string StartPointFormatTCP(ulong id, NF_TCP_CONN_INFO info)
        {
            var dir = info.direction == 1 ? "[in]" : "[out]";
            try
            {
                var pname = NFAPI.nfsdk_getProcessName(info.processId);
                var local = NFUtil.convertToIpEndpoint(info.localAddress);
                var remote = NFUtil.convertToIpEndpoint(info.remoteAddress);

                return $"TCP id={id} {dir} {local} <-> {remote} pid={info.processId} process: {pname}";
            }
            catch
            {
                // When the endpoint conversion or the process lookup throws, this format keeps the
                // id, direction and pid, so logging never fails the TCP callback.
                return $"TCP id={id} {dir} ? <-> ? pid={info.processId}";
            }
        }

        private static byte[] ToByteArray(nint ptr, int len)
        {
            var buf = new byte[len];
            // len must be non-negative and ptr must be valid for len bytes. A zero len yields an
            // empty array.
            Marshal.Copy(ptr, buf, 0, len);
            return buf;
        }

        private ApplyResult DnsInject(ulong id, IPEndPoint remote, byte[] payload, byte[] options)
        {
            var status = InjectDatagram(
                (addressPtr, dataPtr, optionsPtr) => NFAPI.nfsdk_udpPostReceive(id, addressPtr, dataPtr, payload.Length, optionsPtr),
                payload, remote, options);
            if (status != NF_STATUS.NF_STATUS_SUCCESS)
            {
                Log.Warn($"[DNS] Injection of payload failed with status {status}, " +
                         $"id={id}, {DnsFormatter.FormatEndpoint(remote, false, "<null>")}, Payload length = {payload.Length}");
                // NF_STATUS_INVALID_ENDPOINT_ID is reported as Skipped rather than Failed, so
                // callers can tell a socket that is no longer known apart from a real injection
                // failure.
                if (status != NF_STATUS.NF_STATUS_INVALID_ENDPOINT_ID)
                    return ApplyResult.Failed;
                return ApplyResult.Skipped;
            }
            return ApplyResult.Success;
        }

        private ApplyResult DhcpInject(ulong id, IPEndPoint remote, byte[] payload, byte[] options)
        {
            var status = InjectDatagram(
                (addressPtr, dataPtr, optionsPtr) => NFAPI.nfsdk_udpPostReceive(id, addressPtr, dataPtr, payload.Length, optionsPtr),
                payload, remote, options);
            if (status != NF_STATUS.NF_STATUS_SUCCESS)
            {
                Log.Warn($"[DHCP] Injection of payload failed with status {status}, " +
                         $"id={id}, {DnsFormatter.FormatEndpoint(remote, false, "<null>")}, Payload length = {payload.Length}");
                // The DHCP injection path uses the same mapping of NF_STATUS_INVALID_ENDPOINT_ID
                // to Skipped as the DNS path.
                if (status != NF_STATUS.NF_STATUS_INVALID_ENDPOINT_ID)
                    return ApplyResult.Failed;
                return ApplyResult.Skipped;
            }
            return ApplyResult.Success;
        }
    }
}
