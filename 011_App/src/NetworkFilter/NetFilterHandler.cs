/*
 * Handles the native filtering driver's TCP and UDP event callbacks. For each connection or
 * datagram it decides whether to pass the data on through the NFAPI post calls, to close the
 * connection, or to drop it. TCP connections are checked against the RuleSet once connected, and
 * their payloads are copied and reinjected unchanged. UDP sockets are tracked by id in maps that
 * udpCreated fills and udpClosed empties. udpSend uses those maps to log, to record DNS
 * replacement targets, to hand queries to the DnsRedirector or to apply datagram block rules.
 * udpReceive then uses a recorded target to rewrite the matching DNS response before reinjecting
 * it.
 */
#define DHCP_REGISTRY_BASED_PROCESSING

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Zenrora.CrossSolution.Misc;
using NLog;
using nfapinet;
using DnsRedirection;
using DnsDiagnostics;

namespace NetworkFilter
{
    /// <summary>
    /// Every callback receives the driver's endpoint id, and that id is the key for all per-socket
    /// state kept below.
    /// </summary>
    public class NetFilterHandler : NF_EventHandler
    {
        /// <summary>
        /// Supplies the TCP and UDP block decisions and the DnsReplaceRule entries that udpSend
        /// matches against.
        /// </summary>
        private readonly RuleSet _configuration;
        /// <summary>
        /// Built with InjectDnsPayload as its callback, so any payload it injects goes back to the
        /// driver through nfsdk_udpPostReceive.
        /// </summary>
        private readonly DnsRedirector _dnsRedirector;

        public static readonly Logger Log = LogManager.GetLogger("netfilter");

        /// <summary>
        /// Local endpoint of each UDP socket, set in udpCreated and removed in udpClosed. A lookup
        /// for an unknown id leaves the out variable null.
        /// </summary>
        private readonly SynchronizedMap<ulong, IPEndPoint> _localAddresses = new SynchronizedMap<ulong, IPEndPoint>();
        /// <summary>
        /// Owning process id per UDP socket, with the same lifetime as _localAddresses. A missing
        /// id yields 0, which is then passed to IsDatagramBlocked.
        /// </summary>
        private readonly SynchronizedMap<ulong, uint> _processIds = new SynchronizedMap<ulong, uint>();

        /// <summary>
        /// Pending DNS replacement per UDP socket, holding the address to answer with and the
        /// queried name. udpSend sets it, the next parsed DNS response in udpReceive consumes it,
        /// and udpClosed clears it. It is a plain Dictionary, so every access must hold
        /// _lockDomainChange.
        /// </summary>
        private readonly Dictionary<ulong, (IPAddress, DnsName)> _domainChange = new Dictionary<ulong, (IPAddress, DnsName)>();

        // INFO: Lock for _domainChange
        private readonly ReaderWriterLockSlim _lockDomainChange = new ReaderWriterLockSlim();

        /// <summary>
        /// Assigned only by InitDhcpFilter.
        /// </summary>
        private DhcpFilter _dhcpFilter;
        /// <summary>
        /// Created and enabled by InitDhcpRegistryReader, which runs because the #define at the top
        /// of the file sets DHCP_REGISTRY_BASED_PROCESSING.
        /// </summary>
        private RegistryFilter _dhcpRegReader;

        public NetFilterHandler(RuleSet configuration)
        {
            _configuration = configuration;
            InitDhcpRegistryReader();
            _dnsRedirector = new DnsRedirector(new InjectionCallback(this.InjectDnsPayload));
        }

        public DnsRedirector GetRedirector()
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

        /// <summary>
        /// Leaves the request unmodified; rule checks for TCP happen in tcpConnected instead.
        /// </summary>
        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO conn_info)
        {
        }

        /// <summary>
        /// Builds a one-line trace description. The code labels direction 1 as "[in]" and any other
        /// value as "[out]". If the process name lookup or address conversion throws, it falls back
        /// to a form with "?" endpoints.
        /// </summary>
        private static string tcpConn2Str(ulong id, NF_TCP_CONN_INFO conn_info)
        {
            var dir = conn_info.direction == 1 ? "[in]" : "[out]";
            try
            {
                var procName = NFAPI.nfsdk_getProcessName(conn_info.processId);
                var localAddress = NFUtil.convertToIpEndpoint(conn_info.localAddress);
                var remoteAddress = NFUtil.convertToIpEndpoint(conn_info.remoteAddress);
                return $"TCP id={id} {dir} {localAddress} <-> {remoteAddress} pid={conn_info.processId} process: {procName}";
            }
            catch
            {
                return $"TCP id={id} {dir} ? <-> ? pid={conn_info.processId}";
            }
        }

        /// <summary>
        /// Applies the rule set once the connection exists. Allowed connections stay open and are
        /// only traced; blocked ones are closed by id. matchedRule can be null both for an
        /// unmatched allow and for a block.
        /// </summary>
        public void tcpConnected(ulong id, NF_TCP_CONN_INFO conn_info)
        {
            if (!_configuration.IsConnectionBlocked(ref conn_info, out var matchedRule))
            {
                if (matchedRule != null && Log.IsTraceEnabled)
                    Log.Trace("ALLOWED " + tcpConn2Str(id, conn_info) + " - rule: " + (matchedRule != null ? RuleNameFormatter.Format(matchedRule) : null));
                else if (Log.IsTraceEnabled)
                    Log.Trace("ALLOWED (no match) " + tcpConn2Str(id, conn_info));

                return;
            }

            if (Log.IsTraceEnabled)
                Log.Trace("BLOCKED " + tcpConn2Str(id, conn_info) + " - rule: " + (matchedRule != null ? RuleNameFormatter.Format(matchedRule) : null));

            NFAPI.nfsdk_tcpClose(id);
        }

        public void tcpClosed(ulong id, NF_TCP_CONN_INFO conn_info)
        {
            Log.Trace(() =>
            {
                var dir = conn_info.direction == 1 ? "[in]" : "[out]";
                return $"TCP id={id} {dir} closed";
            });
        }

        /// <summary>
        /// Pins the managed array so the native call reads from a fixed address; the pin ends when
        /// the fixed block exits.
        /// </summary>
        public void TcpPostReceive(ulong id, byte[] data)
        {
            unsafe
            {
                fixed (byte* dataPtr = data)
                {
                    NFAPI.nfsdk_tcpPostReceive(id, (IntPtr)dataPtr, data.Length);
                }
            }
        }

        /// <summary>
        /// Copies the driver's buffer into a managed array and reinjects it unchanged. For len 0
        /// the array is empty, and fixed then yields a null pointer with length 0.
        /// </summary>
        public void tcpReceive(ulong id, IntPtr buf, int len)
        {
            Log.Trace(() => $"TCP id={id} receive len={len}");

            var data = new byte[len];
            Marshal.Copy(buf, data, 0, len);

            TcpPostReceive(id, data);
        }

        public void TcpPostSend(ulong id, byte[] data)
        {
            unsafe
            {
                fixed (byte* dataPtr = data)
                {
                    NFAPI.nfsdk_tcpPostSend(id, (IntPtr)dataPtr, data.Length);
                }
            }
        }

        /// <summary>
        /// Mirrors tcpReceive for outgoing data: the payload is copied and posted back unchanged
        /// through TcpPostSend.
        /// </summary>
        public void tcpSend(ulong id, IntPtr buf, int len)
        {
            Log.Trace(() => $"TCP id={id} send len={len}");

            var data = new byte[len];
            Marshal.Copy(buf, data, 0, len);

            TcpPostSend(id, data);
        }

        public void tcpCanReceive(ulong id)
        {
        }

        public void tcpCanSend(ulong id)
        {
        }

        /// <summary>
        /// Stores the local endpoint and process id that udpSend and udpReceive look up later. If
        /// address conversion throws, nothing is stored for this id, so later sends see a null
        /// endpoint and pid 0.
        /// </summary>
        public void udpCreated(ulong id, NF_UDP_CONN_INFO conn_info)
        {
            try
            {
                var locAddr = NFUtil.convertToIpEndpoint(conn_info.localAddress);
                
                Log.Trace(() =>
                {
                    var procName = NFAPI.nfsdk_getProcessName(conn_info.processId);
                    return $"UDP id={id} socket created localAddr={locAddr} pid={conn_info.processId} process: {procName}";
                });

                _localAddresses[id] = locAddr;

                _processIds[id] = conn_info.processId;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to handle udpCreated");
            }

        }

        /// <summary>
        /// Only logs. The initial values let the error message still show the pid if the name
        /// lookup or address conversion throws.
        /// </summary>
        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST conn_request)
        {
            var connectRequestData = new
            {
                id,
                pid = conn_request.processId,
                processName = string.Empty,
                remoteAddress = (IPEndPoint)null
            };

            try
            {
                // The with expression builds a new anonymous instance, so the original defaults
                // remain in place until both calls succeed.
                connectRequestData = connectRequestData with
                {
                    processName = NFAPI.nfsdk_getProcessName(connectRequestData.pid),
                    remoteAddress = NFUtil.convertToIpEndpoint(conn_request.remoteAddress)
                };

                Log.Trace(() => $"UDP id={connectRequestData.id} connect request pid={connectRequestData.pid} addr={connectRequestData.remoteAddress} process: {connectRequestData.processName}");
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to handle udpConnectRequest. pid={connectRequestData.pid}, process={connectRequestData.processName}");
            }
        }

        /// <summary>
        /// Removes the id from all three maps so no per-socket state outlives the socket. The write
        /// lock is needed because _domainChange is not thread-safe.
        /// </summary>
        public void udpClosed(ulong id, NF_UDP_CONN_INFO conn_info)
        {
            Log.Trace("UDP id=" + id.ToString() + " socket closed");

            _localAddresses.Remove(id);
            _processIds.Remove(id);

            _lockDomainChange.EnterWriteLock();
            try
            {
                _domainChange.Remove(id);
            }
            finally
            {
                _lockDomainChange.ExitWriteLock();
            }
        }

        /// <summary>
        /// Steps run in a fixed order: the DHCP filter (when compiled in), then the redirector drop
        /// check, then the DNS replacement rewrite, and finally a pass-through. Exceptions during
        /// analysis are logged, and the original datagram is still reinjected at the end.
        /// </summary>
        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            try
            {
                var remoteEndpoint = NFUtil.convertToIpEndpoint(remoteAddress);

                _localAddresses.TryGetValue(id, out IPEndPoint localEndpoint);

                try
                {
                    // FilterDhcp signals a consumed datagram by throwing DhcpBlockedException.
                    // Without DHCP_FILTERING the whole call, including the ToByteArray argument
                    // copies, is removed at compile time.
                    FilterDhcp(id, localEndpoint, remoteEndpoint, ToByteArray(buf, len), ToByteArray(options, optionsLen));
                }
                catch (DhcpBlockedException)
                {
                    Log.Trace("UDP packet processed by DHCP filter");
                    return;
                }

                // A true result means the redirector dropped this response, so returning here
                // skips the final post and the original is never delivered.
                if (_dnsRedirector.ShouldRedirect(id, localEndpoint, remoteEndpoint, ToByteArray(buf, len), ToByteArray(options, optionsLen)))
                {
                    Log.Trace($"UDP id={id} response packet coming from {remoteEndpoint} was dropped by DNS redirector");
                    return;
                }

                string answers = null;

                // A source port of 53 marks a DNS response; any other port is only logged as "NOT
                // DNS".
                if (remoteEndpoint.Port == 53)
                {
                    var udpMessageData = ToByteArray(buf, len);
                    
                    DnsMessage udpMessage = null;
                    try
                    {
                        udpMessage = DnsMessage.Parse(udpMessageData);
                        // Builds the answer summary as "type name" pairs joined by commas, for the
                        // trace line below.
                        answers = string.Join(", ", udpMessage.GetAnswers().Select(r => $"{r.GetRecordType()} {r.GetName()}"));
                    }
                    catch (Exception aqex)
                    {
                        Log.Warn(aqex, $"DnsMessage.Parse can't parse data:{udpMessageData}");
                    }

                    // The upgradeable read lock keeps the entry stable between the ContainsKey
                    // check and the later removal. Only one thread can hold upgradeable mode at a
                    // time, and it may enter the write lock without releasing first.
                    _lockDomainChange.EnterUpgradeableReadLock();
                    try
                    {
                        // A response that failed to parse leaves udpMessage null, so any pending
                        // entry stays for the next response on this socket.
                        if (udpMessage != null && _domainChange.ContainsKey(id))
                        {
                            // Only the first question's name and the first answer's name are
                            // compared with the stored name. The ?? false covers null or empty
                            // lists.
                            var inQuestions = udpMessage.GetQuestions()?.FirstOrDefault()?.GetName().Equals(_domainChange[id].Item2) ?? false;
                            var inAnswers = udpMessage.GetAnswers()?.FirstOrDefault()?.GetName().Equals(_domainChange[id].Item2) ?? false;

                            _lockDomainChange.EnterWriteLock();
                            try
                            {
                                // The rewrite forces NoError, replaces all answers with one
                                // ARecord carrying the stored address and a fixed 300, re-encodes
                                // the message and injects the new bytes. It then returns so the
                                // original datagram is not posted as well.
                                if (inQuestions || inAnswers)
                                {
                                    udpMessage.SetReturnCode(DnsResponseFlags.NoError);
                                    udpMessage.GetAnswers()?.Clear();
                                    if (udpMessage.GetAnswers() == null)
                                        udpMessage.SetAnswers(new List<DnsRecord>());
                                    udpMessage.GetAnswers().Add(new ARecord(_domainChange[id].Item2, 300u, _domainChange[id].Item1));
                                    udpMessage.Encode(false, out byte[] newData);

                                    // newData is copied to unmanaged memory that stays valid only
                                    // for the duration of the UdpPostReceive call.
                                    var result = InvokeWithUnmanagedBuffer(
                                        pointer => this.UdpPostReceive(id, remoteAddress, pointer, newData.Length, options),
                                        newData);
                                    Log.Trace(() => $"UDP id={id} [in] len={len} <- {remoteEndpoint} (Replace for {_domainChange[id].Item2}, IP: {_domainChange[id].Item1}), PostReceive: {result}, Found in Answers:{inAnswers} in Questions{inQuestions}");

                                    // The entry is consumed after a single rewrite.
                                    _domainChange.Remove(id);
                                    return;
                                }
                                Log.Trace($"Both dnsMessage.Answers and dnsMessage.Questions doesn't contain information for domain {_domainChange[id].Item2} (id: {id})");
                                // A parsed response that does not match also clears the entry, so
                                // a replacement applies at most to the next parsed response on
                                // this id.
                                _domainChange.Remove(id);
                            }
                            finally
                            {
                                _lockDomainChange.ExitWriteLock();
                            }
                        }
                    }
                    finally
                    {
                        _lockDomainChange.ExitUpgradeableReadLock();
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
                Log.Error(e, "Failed to analyse incoming UDP datagram");
            }
            
            // Reached on the pass-through path and after any caught exception; every earlier
            // return skips it.
            NFAPI.nfsdk_udpPostReceive(id, remoteAddress, buf, len, options);
        }

        /// <summary>
        /// Returns the status so InvokeWithUnmanagedBuffer can hand it back to the caller for
        /// logging.
        /// </summary>
        private NF_STATUS UdpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options)
        {
            return NFAPI.nfsdk_udpPostReceive(id, remoteAddress, buf, len, options);
        }

        /// <summary>
        /// Logs only traffic whose remote port is 53. A parse failure is logged as an error instead
        /// of being thrown, so callers continue.
        /// </summary>
        private static void LogDnsMessage(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint, byte[] data, string method = null)
        {
            if (remoteEndpoint.Port != 53)
            {
                return;
            }

            var source = localEndpoint.Address + ":" + localEndpoint.Port;
            var destination = remoteEndpoint.Address + ":" + remoteEndpoint.Port;
            var logPrefix = method != null ? "[" + method  + "] " : String.Empty;
            
            try
            {
                var dnsMessage = DnsMessage.Parse(data);
                Log.Info($"{logPrefix}DNS: {DnsFormatter.FormatEndpointPair(localEndpoint, remoteEndpoint, true, false)}, {DnsFormatter.FormatMessage(dnsMessage)}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to parse DNS message. Packet: " + source + " -> " + destination);
            }
        }

        /// <summary>
        /// s accumulates a description that the trace and error logs share. DNS replace matching
        /// runs first, then the redirector, then the block rules; any exception still posts the
        /// datagram.
        /// </summary>
        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            var s = $"UDP id={id} [out] len={len} ";
            
            try
            {
                _localAddresses.TryGetValue(id, out IPEndPoint localEndpoint);
                _processIds.TryGetValue(id, out uint processId);

                s += $"{localEndpoint} -> ";

                // The address pointer is converted to bytes first and then to an endpoint;
                // remoteEndpoint is used directly on the following lines.
                var remoteEndpoint = NFUtil.convertToIpEndpoint(NFUtil.convertToAddressBytes(remoteAddress));

                s += remoteEndpoint?.ToString();

                // A destination port of 53 marks an outgoing DNS query.
                if (remoteEndpoint.Port == 53)
                {
                    var dnsData = ToByteArray(buf, len);
                    LogDnsMessage(localEndpoint, remoteEndpoint, dnsData, nameof(udpSend));

                    var dnsMessage = DnsMessage.Parse(dnsData);
                    s += string.Join(", ", dnsMessage.GetQuestions().Select(q => $"{q.GetRecordType()} {q.GetName()}"));
                    // The first rule and question pair that matches wins, because the method
                    // returns inside the inner loop.
                    foreach (var replace in _configuration.GetReplaces().OfType<DnsReplaceRule>())
                    {
                        foreach (var questionDomain in dnsMessage.GetQuestions())
                        {
                            if (questionDomain.GetName().Equals(replace.GetDomain()))
                            {
                                Log.Trace($"...Found DnsReplace matches for {questionDomain.GetName()}, trying replace IP with {replace.GetPublicIPAddress()}");
                                _lockDomainChange.EnterWriteLock();
                                try
                                {
                                    // The indexer overwrites any earlier pending entry for this
                                    // id, so only the latest matching query is remembered.
                                    _domainChange[id] = (replace.GetPublicIPAddress(), questionDomain.GetName());
                                }
                                finally
                                {
                                    _lockDomainChange.ExitWriteLock();
                                }
                                // The query is forwarded unchanged, and its answer is rewritten
                                // later in udpReceive. Returning here means the redirector and the
                                // block rules are not consulted.
                                NFAPI.nfsdk_udpPostSend(id, remoteAddress, buf, len, options);
                                return;
                                
                            }
                        }

                    }
                }

                // A true result means the redirector took over the query, so the original datagram
                // is not sent.
                if (_dnsRedirector.TryRedirectQuery(id, localEndpoint, remoteEndpoint, ToByteArray(buf, len), ToByteArray(options, optionsLen)))
                {
                    Log.Trace($"UDP id={id} packet processed by DNS redirector");
                    return;
                }

                // A blocked datagram is simply never posted, which drops it.
                if (!_configuration.IsDatagramBlocked(localEndpoint, remoteEndpoint, processId, out var matchedRule))
                {
                    if (matchedRule != null)
                        Log.Trace(() => $"ALLOWED id={id} " + s + " - rule: " + (matchedRule != null ? RuleNameFormatter.Format(matchedRule) : null));
                    else
                        Log.Trace(() => $"ALLOWED (no match) id={id}" + s);
                    
                    NFAPI.nfsdk_udpPostSend(id, remoteAddress, buf, len, options);
                }
                else
                {
                    Log.Trace(() => $"BLOCKED id={id} " + s + " - rule: " + (matchedRule != null ? RuleNameFormatter.Format(matchedRule) : null));
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to analyse outgoing UDP datagram: " + s);
                // Sends the datagram even when analysis failed, so an error does not drop traffic.
                NFAPI.nfsdk_udpPostSend(id, remoteAddress, buf, len, options);
            }
        }

        /// <summary>
        /// Allocates even for a zero-length array so the caller always gets a pointer it must free
        /// with FreeHGlobal; only the copy is skipped.
        /// </summary>
        private static IntPtr CopyToUnmanaged(byte[] data)
        {
            var pointer = Marshal.AllocHGlobal(data.Length);
            if (data.Length != 0)
                Marshal.Copy(data, 0, pointer, data.Length);
            return pointer;
        }

        /// <summary>
        /// Note the order: pointers are passed to the action as address, data, options, which
        /// differs from the parameter order. Pointers not yet allocated stay IntPtr.Zero and are
        /// skipped in finally, so a partial failure frees only what was allocated.
        /// </summary>
        private NF_STATUS InvokeWithUnmanagedBuffers(Func<IntPtr, IntPtr, IntPtr, NF_STATUS> action, byte[] data, IPEndPoint endpoint, byte[] options)
        {
            IntPtr dataPtr = IntPtr.Zero;
            IntPtr addressPtr = IntPtr.Zero;
            IntPtr optionsPtr = IntPtr.Zero;
            try
            {
                dataPtr = CopyToUnmanaged(data);
                addressPtr = CopyToUnmanaged(NFUtil.convertToAddressBytes(endpoint));
                optionsPtr = CopyToUnmanaged(options);
                return action(addressPtr, dataPtr, optionsPtr);
            }
            finally
            {
                if (optionsPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(optionsPtr);
                if (addressPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(addressPtr);
                if (dataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(dataPtr);
            }
        }

        /// <summary>
        /// Single-buffer variant; the pointer is valid only while the action runs and is freed on
        /// every exit path.
        /// </summary>
        private NF_STATUS InvokeWithUnmanagedBuffer(Func<IntPtr, NF_STATUS> action, byte[] data)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, buffer, data.Length);
                return action(buffer);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }

        public void udpCanReceive(ulong id)
        {
        }

        public void udpCanSend(ulong id)
        {
        }

        /// <summary>
        /// Conditional methods and all calls to them compile only when the symbol is defined; this
        /// one is defined at the top of the file.
        /// </summary>
        [Conditional("DHCP_REGISTRY_BASED_PROCESSING")]
        private void InitDhcpRegistryReader()
        {
            _dhcpRegReader = new RegistryFilter();
            _dhcpRegReader.Enable();
        }

        /// <summary>
        /// DHCP_FILTERING is not defined in this file, so calls here compile only if it is defined
        /// elsewhere in the build.
        /// </summary>
        [Conditional("DHCP_FILTERING")]
        private void InitDhcpFilter()
        {
            _dhcpFilter = new DhcpFilter(new InjectionCallback(this.InjectDhcpPayload));
            _dhcpFilter.Enable();
        }

        [Conditional("DHCP_FILTERING")]
        private void FilterDhcp(ulong id, IPEndPoint localEndpoint, IPEndPoint remoteEndpoint, byte[] data, byte[] options)
        {
            if (_dhcpFilter.OnUdpReceive(id, localEndpoint, remoteEndpoint, data, options))
                throw new DhcpBlockedException();
        }

        /// <summary>
        /// Each call makes a fresh copy, so udpReceive may copy the same datagram several times.
        /// </summary>
        private static byte[] ToByteArray(IntPtr buffer, int length)
        {
            byte[] array = new byte[length];
            Marshal.Copy(buffer, array, 0, length);
            return array;
        }

        /// <summary>
        /// Injects the payload as a received datagram from endpoint. A failure is logged and
        /// mapped: NF_STATUS_INVALID_ENDPOINT_ID gives InvalidEndpoint, and any other non-success
        /// status gives Failed.
        /// </summary>
        private FilterVerdict InjectDnsPayload(ulong id, IPEndPoint endpoint, byte[] payload, byte[] options)
        {
            var result = InvokeWithUnmanagedBuffers(
                (addressPtr, dataPtr, optionsPtr) => NFAPI.nfsdk_udpPostReceive(id, addressPtr, dataPtr, payload.Length, optionsPtr),
                payload, endpoint, options);

            if (result != NF_STATUS.NF_STATUS_SUCCESS)
            {
                Log.Warn($"[DNS] Injection of payload failed with status {result}, " +
                         $"id={id}, {DnsFormatter.FormatEndpoint(endpoint, false, "<null>")}, Payload length = {payload.Length}");

                return result != NF_STATUS.NF_STATUS_INVALID_ENDPOINT_ID ? FilterVerdict.Failed : FilterVerdict.InvalidEndpoint;
            }

            return FilterVerdict.Success;
        }

        /// <summary>
        /// Same injection and status mapping as InjectDnsPayload; only the log tag differs.
        /// </summary>
        private FilterVerdict InjectDhcpPayload(ulong id, IPEndPoint endpoint, byte[] payload, byte[] options)
        {
            var result = InvokeWithUnmanagedBuffers(
                (addressPtr, dataPtr, optionsPtr) => NFAPI.nfsdk_udpPostReceive(id, addressPtr, dataPtr, payload.Length, optionsPtr),
                payload, endpoint, options);

            if (result != NF_STATUS.NF_STATUS_SUCCESS)
            {
                Log.Warn($"[DHCP] Injection of payload failed with status {result}, " +
                         $"id={id}, {DnsFormatter.FormatEndpoint(endpoint, false, "<null>")}, Payload length = {payload.Length}");

                return result != NF_STATUS.NF_STATUS_INVALID_ENDPOINT_ID ? FilterVerdict.Failed : FilterVerdict.InvalidEndpoint;
            }

            return FilterVerdict.Success;
        }
    }
}
