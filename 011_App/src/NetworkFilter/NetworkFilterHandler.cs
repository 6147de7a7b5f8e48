#define DHCP_REGISTRY_BASED_PROCESSING

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DhcpFiltering;
using DnsReplaceRules;
using FilterExceptions;
using Filtering;
using Injection;
using NLog;
using Zenrora.CrossSolution.Misc;
using Redirection;
using RegistryFiltering;
using SplitTunnelingConfig;
using SplitTunnelingConfig.Formatting;
using Utils;
using nfapinet;

namespace NetworkFilter
{
    public class NetworkFilterHandler : NF_EventHandler
    {
        private readonly RuleEngine m_nfApiWrapper;

        private readonly DnsRedirector m_dnsRedirector;

        public static readonly NLog.Logger Logger = LogManager.GetLogger("netfilter.access");
        private readonly SynchronizedMap<ulong, IPEndPoint> m_localAddrById =
            new SynchronizedMap<ulong, IPEndPoint>();
        private readonly SynchronizedMap<ulong, uint> m_pidById =
            new SynchronizedMap<ulong, uint>();

        /// <summary>
        /// Maps a UDP socket id to the address and name its next DNS answer must be rewritten to.
        /// Entries are added in udpSend and removed on the first response in udpReceive or in
        /// udpClosed. All access goes through rwlDnsSockets.
        /// </summary>
        private readonly Dictionary<ulong, (IPAddress target, DomainName name)> m_socketsWithDnsRedirect =
            new Dictionary<ulong, (IPAddress target, DomainName name)>();
        ReaderWriterLockSlim rwlDnsSockets = new ReaderWriterLockSlim();

        /// <summary>
        /// Both DHCP init calls carry [Conditional] attributes. With only
        /// DHCP_REGISTRY_BASED_PROCESSING defined in this file, the class-based init and
        /// FakeDhcpProcessPacket calls are removed at compile time, and m_dhcpFilter stays null.
        /// </summary>
        public NetworkFilterHandler(RuleEngine nfApiWrapper)
        {
            m_nfApiWrapper = nfApiWrapper;
            FakeDhcpInitRegistryBased();
            FakeDhcpInitClassBased();
            m_dnsRedirector = new DnsRedirector(new PayloadInjector(InjectDnsPayload));
        }

        public DnsRedirector GetRedirector()
        {
            return m_dnsRedirector;
        }

        #region DHCP Methods

        /// <summary>
        /// Compiled in only when DHCP_FILTERING is defined. Otherwise every call to it is dropped
        /// by the compiler.
        /// </summary>
        [Conditional("DHCP_FILTERING")]
        private void FakeDhcpInitClassBased()
        {
            m_dhcpFilter = new DhcpFilter(new PayloadInjector(InjectDhcpPayload));
            m_dhcpFilter.Start();
        }


        [Conditional("DHCP_REGISTRY_BASED_PROCESSING")]
        private void FakeDhcpInitRegistryBased()
        {
            m_registryFilter = new RegistryFilter();
            m_registryFilter.RegisterHandlers();
        }

        /// <summary>
        /// Signals "consumed by the DHCP filter" by throwing, because a [Conditional] method must
        /// return void. udpReceive catches the exception and stops the packet from being passed on.
        /// </summary>
        [Conditional("DHCP_FILTERING")]
        private void FakeDhcpProcessPacket(ulong id, IPEndPoint remote, IPEndPoint local, byte[] packet,
            byte[] options)
        {
            if (m_dhcpFilter!.ProcessPacket(id, remote, local, packet, options))
            {
                throw new FakeDhcpIgnorePacketException();
            }
        }

        #endregion


        #region NF_EventHandler implementation

        public void threadStart()
        {
            Logger.Info("Network filtering thread started.");
        }

        public void threadEnd()
        {
            Logger.Info("Network filtering thread stopped.");
        }

        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO connInfo)
        {
        }
        /// <summary>
        /// The rule engine's result decides blocking. False lets the connection stay open, and true
        /// closes it through nfsdk_tcpClose. The matched rule is only used for logging.
        /// </summary>
        public void tcpConnected(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            SplitExclusivenessAndMatchRule? matchingRule;
            var shouldAllow = m_nfApiWrapper.IsExclusivenessActiveAndAllowedAppConnectionToBound(ref connInfo,
                out matchingRule);
            if (shouldAllow == false)
            {
                // A rule can be reported even when the connection is allowed, so it is logged only
                // when one was matched.
                if (matchingRule != null && Logger.IsDebugEnabled)
                {
                    Logger.Debug(
                        $"ALLOWED {TcpInfoToString(id, connInfo)} - rule: {matchingRule?.GetSystrayString()}");
                }

                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace($"ALLOWED (no match) {TcpInfoToString(id, connInfo)}");
                }
                
                return;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"BLOCKED {TcpInfoToString(id, connInfo)} - rule: {matchingRule?.GetSystrayString()}");
            }

            NFAPI.nfsdk_tcpClose(id);
        }

        public void tcpClosed(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            Logger.Trace(() => $"TCP id={id} {(connInfo.direction == (byte)NF_DIRECTION.NF_D_IN ? "[in]" : "[out]")} closed");
        }

        /// <summary>
        /// Pins the managed array for the duration of the native call so the pointer handed to the
        /// driver stays valid; the driver must not keep it after the call returns.
        /// </summary>
        public void PostTcpReceive(ulong id, byte[] data)
        {
            unsafe
            {
                fixed (byte* p_Buff = data)
                {
                    NFAPI.nfsdk_tcpPostReceive(id, (IntPtr) p_Buff, data.Length);
                }
            }
        }

        /// <summary>
        /// The data is copied and re-posted unchanged. TCP payloads are never modified by this
        /// handler.
        /// </summary>
        public void tcpReceive(ulong id, IntPtr buf, int len)
        {
            Logger.Trace(() => "TCP id=" + id + " receive len=" + len);
            byte[] array = new byte[len];
            Marshal.Copy(buf, array, 0, len);
            PostTcpReceive(id, array);
        }

        public void PostTcpSend(ulong id, byte[] data)
        {
            unsafe
            {
                fixed (byte* buf = data)
                {
                    NFAPI.nfsdk_tcpPostSend(id, (IntPtr) buf, data.Length);
                }
            }
        }

        public void tcpSend(ulong id, IntPtr buf, int len)
        {
            Logger.Trace(() => "TCP id=" + id + " send len=" + len);

            byte[] array = new byte[len];
            Marshal.Copy(buf, array, 0, len);
            PostTcpSend(id, array);
        }

        public void tcpCanReceive(ulong id)
        {
        }

        public void tcpCanSend(ulong id)
        {
        }

        /// <summary>
        /// Records the local endpoint and pid per socket id for udpSend and udpReceive. If this
        /// fails, those lookups later yield null and 0.
        /// </summary>
        public void udpCreated(ulong id, NF_UDP_CONN_INFO connInfo)
        {
            try
            {
                var localAddr = NFUtil.convertToIpEndpoint(connInfo.localAddress);
                Logger.Debug(() =>
                {
                    var processName = NFAPI.nfsdk_getProcessName(connInfo.processId);
                    return $"UDP id={id} socket created localAddr={localAddr} pid={connInfo.processId} process: {processName}";
                });
                m_localAddrById[id] = localAddr;
                m_pidById[id] = connInfo.processId;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle udpCreated");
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
                Logger.Debug(() => $"UDP id={id} connect request pid={pid} addr={remoteAddress} process: {processName}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to handle udpConnectRequest. pid={pid}, process={processName}");
            }
        }

        /// <summary>
        /// Drops all per-socket state so a later socket that reuses the id does not inherit a stale
        /// endpoint, pid or pending DNS rewrite.
        /// </summary>
        public void udpClosed(ulong id, NF_UDP_CONN_INFO connInfo)
        {
            Logger.Trace("UDP id=" + id + " socket closed");
            m_localAddrById.Remove(id);
            m_pidById.Remove(id);
            rwlDnsSockets.EnterWriteLock();
            try
            {
                m_socketsWithDnsRedirect.Remove(id);
            }
            finally
            {
                rwlDnsSockets.ExitWriteLock();
            }
        }

        /// <summary>
        /// Order matters here. The DHCP filter runs first, then the DNS redirector, then the
        /// rewrite of configured domains. Each of the first two can consume the packet. If analysis
        /// throws, the original datagram is still delivered at the end.
        /// </summary>
        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            try
            {
                var remoteEndpoint = NFUtil.convertToIpEndpoint(remoteAddress);
                IPEndPoint? localEndpoint = null;
                m_localAddrById.TryGetValue(id, out localEndpoint);
                try
                {
                    FakeDhcpProcessPacket(id, remoteEndpoint, localEndpoint!, CopyToManaged(buf, len),
                        CopyToManaged(options, optionsLen));
                }
                catch (FakeDhcpIgnorePacketException)
                {
                    Logger.Debug("UDP packet processed by DHCP filter");
                    return;
                }

                if (m_dnsRedirector.PostReceive(id, localEndpoint, remoteEndpoint, CopyToManaged(buf, len), CopyToManaged(options, optionsLen)))
                {
                    Logger.Debug(
                        $"UDP id={id} response packet coming from {remoteEndpoint} was dropped by DNS redirector");
                    return;
                }

                string answers = null;

                // Only traffic from port 53 is treated as DNS. A parse failure leaves
                // parsedMessage null, which skips the rewrite.
                if (remoteEndpoint.Port == 53)
                {
                    var data = CopyToManaged(buf, len);
                    DnsMessage? parsedMessage = null;
                    try
                    {
                        parsedMessage = DnsMessage.Parse(data);
                        answers = string.Join(", ",
                            parsedMessage.AnswerRecords.Select(r => $"{r.RecordClass} {r.Name}"));
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, $"DnsMessage.Parse can't parse data:{data}");
                    }

                    // An upgradeable read lock allows the later write lock without releasing
                    // first. Only one thread at a time may hold this mode.
                    rwlDnsSockets.EnterUpgradeableReadLock();
                    try
                    {
                        if (parsedMessage != null && m_socketsWithDnsRedirect.ContainsKey(id))
                        {
                            // Only the first question and the first answer are compared. A match
                            // in either one triggers the rewrite.
                            var inQuestions =
                                parsedMessage.Questions?.FirstOrDefault()?.Name.Equals(m_socketsWithDnsRedirect[id]
                                    .name) ?? false;
                            var inAnswers = parsedMessage.AnswerRecords?.FirstOrDefault()?.Name.Equals(m_socketsWithDnsRedirect[id]
                                .name) ?? false;
                            rwlDnsSockets.EnterWriteLock();
                            try
                            {

                                if (inQuestions || inAnswers)
                                {
                                    // Replaces every answer with a single A record pointing at the
                                    // configured address, and forces NoError so the client accepts
                                    // it even if the server failed the lookup.
                                    parsedMessage.ReturnCode = ReturnCode.NoError;
                                    parsedMessage.AnswerRecords?.Clear();
                                    parsedMessage.AnswerRecords ??= new List<DnsRecordBase>();

                                    // The TTL is 300 seconds, so a client may cache the
                                    // substituted address for up to five minutes.
                                    parsedMessage.AnswerRecords.Add(new ARecord(
                                        m_socketsWithDnsRedirect[id].name,
                                        300,
                                        m_socketsWithDnsRedirect[id].target));

                                    parsedMessage.Encode(false, out var newData);

                                    // The rewritten bytes are posted with their own length,
                                    // newData.Length, not the original len. Returning right after
                                    // means the original response is never delivered.
                                    var result = PostReceive(bufData => PostReceive2(id, remoteAddress, bufData, newData.Length, options), newData);
                                    
                                    Logger.Debug(() =>
                                        $"UDP id={id} [in] len={len} <- {remoteEndpoint} (Replace for {m_socketsWithDnsRedirect[id].name}, IP: {m_socketsWithDnsRedirect[id].target}), PostReceive: {result}, Found in Answers:{inAnswers} in Questions{inQuestions}");
                                    
                                    // The entry is removed after a single response, whether or not
                                    // it matched, so each recorded query rewrites at most one
                                    // answer.
                                    m_socketsWithDnsRedirect.Remove(id);
                                    return;
                                }

                                Logger.Debug(
                                    $"Both dnsMessage.Answers and dnsMessage.Questions doesn't contain information for domain {m_socketsWithDnsRedirect[id].name} (id: {id})");
                                m_socketsWithDnsRedirect.Remove(id);
                            }
                            finally
                            {
                                rwlDnsSockets.ExitWriteLock();
                            }
                        }
                    }
                    finally
                    {
                        rwlDnsSockets.ExitUpgradeableReadLock();
                    }
                }
                else
                {
                    answers = "NOT DNS";
                }
                Logger.Debug(() => $"UDP id={id} [in] len={len} <- {remoteEndpoint} , Answers: {answers}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to analyse incoming UDP datagram");
            }

            NFAPI.nfsdk_udpPostReceive(id, remoteAddress, buf, len, options);
        }

        private NF_STATUS PostReceive2(ulong id, IntPtr remoteAddress, IntPtr buffer, Int32 bufferSize, IntPtr options)
        {
            return NFAPI.nfsdk_udpPostReceive(id, remoteAddress, buffer, bufferSize, options);
        }

        /// <summary>
        /// Logs only DNS traffic on port 53. A parse failure is logged as an error and does not
        /// stop the caller.
        /// </summary>
        private static void DebugPrintDns(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint, byte[] msg,
            string prefix = null)
        {
            if (remoteEndpoint.Port != 53)
            {
                return;
            }

            var localText = $"{localEndpoint?.Address}:{localEndpoint?.Port}";
            var remoteText = $"{remoteEndpoint.Address}:{remoteEndpoint.Port}";

            var p = prefix != null ? $"[{prefix}] " : string.Empty;
            try
            {
                var message = DnsMessage.Parse(msg);
                Logger.Info($"{p}DNS: {DnsUtils.FormatEndPoints(localEndpoint, remoteEndpoint, true, false)}, {DnsUtils.dnsMessageToString(message)}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to parse DNS message. Packet: " + localText + " -> " + remoteText);
            }
        }

        /// <summary>
        /// An outgoing datagram is forwarded only by an explicit nfsdk_udpPostSend. Paths that
        /// return without it, including the exception handler, drop the datagram.
        /// </summary>
        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            var s = $"UDP id={id} [out] len={len} ";
            try
            {
                IPEndPoint? localAddress = null;
                m_localAddrById.TryGetValue(id, out localAddress);
                uint pid = 0;
                m_pidById.TryGetValue(id, out pid);
                s += $"{localAddress} -> ";

                var remoteEndpoint = NFUtil.convertToIpEndpoint(NFUtil.convertToAddressBytes(remoteAddress));
                s += remoteEndpoint?.ToString();

                if (remoteEndpoint.Port == 53)
                {
                    var dns = CopyToManaged(buf, len);

                    DebugPrintDns(localAddress, remoteEndpoint, dns, "udpSend");


                    DnsMessage dnsMessage = DnsMessage.Parse(dns);
                    s += string.Join(", ", dnsMessage.Questions.Select(e => $"{e.RecordClass} {e.Name}"));

                    // Names are compared by their string form. The first matching rule wins,
                    // because the method returns right after recording it.
                    foreach (var dnsReplace in m_nfApiWrapper.DnsReplaces().OfType<DnsReplaceRule>())
                    {
                        foreach (var question in dnsMessage.Questions)
                        {
                            if (question.Name.ToString().Equals(dnsReplace.DnsName().ToString()))
                            {
                                Logger.Debug(
                                    $"...Found DnsReplace matches for {question.Name}, trying replace IP with {dnsReplace.IpAddress()}");
                                rwlDnsSockets.EnterWriteLock();
                                try
                                {
                                    // The query itself is sent unchanged. Only the socket is
                                    // marked so that its response gets rewritten. This path skips
                                    // both the DNS redirector and the rule check.
                                    m_socketsWithDnsRedirect[id] = (dnsReplace.IpAddress(), question.Name);
                                }
                                finally
                                {
                                    rwlDnsSockets.ExitWriteLock();
                                }

                                NFAPI.nfsdk_udpPostSend(id, remoteAddress, buf, len, options);
                                return;
                            }
                        }
                    }
                }

                // True means the redirector has taken over the datagram, so it must not be posted
                // here.
                if (m_dnsRedirector.PostSend(id, localAddress, remoteEndpoint, CopyToManaged(buf, len), CopyToManaged(options, optionsLen)))
                {
                    Logger.Debug($"UDP id={id} packet processed by DNS redirector");
                    return;
                }
                // False lets the datagram through. True blocks it by simply not posting it.
                if (!m_nfApiWrapper.FakeDhcpProcessRemotePacket(localAddress, remoteEndpoint, pid, out var matchedRule))
                {
                    if (matchedRule != null)
                    {
                        Logger.Debug(() => $"ALLOWED id={id} {s} - rule: {matchedRule?.GetSystrayString()}");
                    }
                    else
                    {
                        Logger.Debug($"ALLOWED (no match) id={id}{s}");
                    }
                    NFAPI.nfsdk_udpPostSend(id, remoteAddress, buf, len, options);
                }
                else
                {
                    Logger.Debug(() => $"BLOCKED id={id} {s} - rule: {matchedRule?.GetSystrayString()}");
                }
            }
            catch (Exception ex1)
            {
                Logger.Error(ex1, "Failed to analyse outgoing UDP datagram: " + s);
            }
        }

        #region Private Methods

        /// <summary>
        /// Falls back to placeholders if the process name or an address cannot be resolved, so
        /// logging never throws.
        /// </summary>
        private static string TcpInfoToString(ulong id, NF_TCP_CONN_INFO connInfo)
        {
            var direction = connInfo.direction == (byte)NF_DIRECTION.NF_D_IN ? "[in]" : "[out]";
            try
            {
                var processName = NFAPI.nfsdk_getProcessName(connInfo.processId);
                var localEndpoint = NFUtil.convertToIpEndpoint(connInfo.localAddress);
                var remoteEndpoint = NFUtil.convertToIpEndpoint(connInfo.remoteAddress);
                return $"TCP id={id} {direction} {localEndpoint} <-> {remoteEndpoint} pid={connInfo.processId} process: {processName}";
            }
            catch
            {
                return $"TCP id={id} {direction} ? <-> ? pid={connInfo.processId}";
            }
        }

        private static byte[] CopyToManaged(IntPtr unmanagedBuffer, int length)
        {
            var managedBuffer = new byte[length];
            Marshal.Copy(unmanagedBuffer, managedBuffer, 0, length);
            return managedBuffer;
        }

        /// <summary>
        /// Always allocates, even for an empty array. The caller owns the block and must release it
        /// with Marshal.FreeHGlobal.
        /// </summary>
        private static IntPtr CopyToUnmanaged(byte[] managedBuffer)
        {
            var length = managedBuffer.Length;
            var unmanagedBuffer = Marshal.AllocHGlobal(length);
            if(length!=0)
                Marshal.Copy(managedBuffer, 0, unmanagedBuffer, length);
            return unmanagedBuffer;
        }


        /// <summary>
        /// Copies the buffer, address and options to native memory that stays valid only while the
        /// delegate runs. The nested finally blocks free each allocation even when a later copy or
        /// the call throws.
        /// </summary>
        private NF_STATUS PostReceive(Func<IntPtr, IntPtr, IntPtr, NF_STATUS> function, byte[] buffer,
            IPEndPoint remoteEndpoint, byte[] options)
        {
            var bufferBytes = IntPtr.Zero;
            try
            {
                bufferBytes = CopyToUnmanaged(buffer);
                var remoteAddr = IntPtr.Zero;
                try
                {
                    remoteAddr = CopyToUnmanaged(NFUtil.convertToAddressBytes(remoteEndpoint));
                    var optionsIntPtr = IntPtr.Zero;
                    try
                    {
                        optionsIntPtr = CopyToUnmanaged(options);
                        return function.Invoke(remoteAddr, bufferBytes, optionsIntPtr);
                    }
                    finally
                    {
                        if (optionsIntPtr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(optionsIntPtr);
                        }
                    }
                }
                finally
                {
                    if (remoteAddr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(remoteAddr);
                    }
                }
            }
            finally
            {
                if (bufferBytes != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(bufferBytes);
                }
            }
        }

        /// <summary>
        /// Single-buffer form. The delegate must capture the length itself, as udpReceive does with
        /// newData.Length.
        /// </summary>
        private NF_STATUS PostReceive(Func<IntPtr, NF_STATUS> function, byte[] buffer)
        {
            var bufferBytes = IntPtr.Zero;
            try
            {
                bufferBytes = Marshal.AllocHGlobal(buffer.Length);
                Marshal.Copy(buffer, 0, bufferBytes, buffer.Length);
                return function.Invoke(bufferBytes);
            }
            finally
            {
                if (bufferBytes != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(bufferBytes);
                }
            }
        }

        /// <summary>
        /// Delivers a payload built by the DNS redirector as if it had been received on socket id.
        /// The length passed is payload.Length. Returns false and logs if the driver rejects it.
        /// </summary>
        private bool InjectDnsPayload(ulong id, IPEndPoint remoteEndpoint, byte[] payload, byte[] options)
        {
            var status = PostReceive(
                (addressPtr, dataPtr, optionsPtr) =>
                    NFAPI.nfsdk_udpPostReceive(id, addressPtr, dataPtr, payload.Length, optionsPtr),
                payload, remoteEndpoint, options);
            if (status != NF_STATUS.NF_STATUS_SUCCESS)
            {
                Logger.Warn($"[DNS] Injection of payload failed with status {status}, " +
                            $"id={id}, {DnsUtils.FormatEndPoint(remoteEndpoint, false, "<null>")}, Payload length = {payload.Length}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// DHCP counterpart of InjectDnsPayload. It is wired up only when DHCP_FILTERING is
        /// defined.
        /// </summary>
        private bool InjectDhcpPayload(ulong id, IPEndPoint remoteEndpoint, byte[] payload, byte[] options)
        {
            var status = PostReceive(
                (addressPtr, dataPtr, optionsPtr) =>
                    NFAPI.nfsdk_udpPostReceive(id, addressPtr, dataPtr, payload.Length, optionsPtr),
                payload, remoteEndpoint, options);
            if (status != NF_STATUS.NF_STATUS_SUCCESS)
            {
                Logger.Warn($"[DHCP] Injection of payload failed with status {status}, " +
                            $"id={id}, {DnsUtils.FormatEndPoint(remoteEndpoint, false, "<null>")}, Payload length = {payload.Length}");
                return false;
            }
            return true;
        }


        #endregion

        public void udpCanReceive(ulong id)
        {
        }

        public void udpCanSend(ulong id)
        {
        }

        #endregion

        #region Fields

        private DhcpFilter? m_dhcpFilter;

        private RegistryFilter? m_registryFilter;

        #endregion
    }
}
