using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.Arp;
using NLog;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Vpn;
using NetworkBlocking;
using Networking.Routes;
using VpnControl;
using VpnEvents;
using NativeRouting;
using IpRouting;
using DorlaTor.Agent.Analytics;
using ProtocolType = System.Net.Sockets.ProtocolType;

namespace MtuDetection
{
    /// <summary>
    /// Performs MTU detection by observing the TCP MSS reached on a connection to the
    /// gateway's probe port and backing it off to the inner MTU. Probing starts when
    /// the tunnel reaches the connected state and the feature is enabled.
    /// </summary>
    public class MtuDetector : INetworkBlocker
    {
        // Cache staleness threshold – re-probe after this duration even if the cache key still matches
        private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(24);

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Cache the detected MTU, keyed by gateway MAC
        private static readonly ConcurrentDictionary<string, CachedMtu> MtuCache = new();
        private record CachedMtu(int Mtu, DateTime DetectedAt);

        private readonly INetworkManager _vpnConfig;
        private readonly YarkonEventReporter _eventReporter;

        // Cancels an in-flight detection when connection state moves away from
        // Connected (back to Searching on a new attempt, Disconnected, or Broken).
        private CancellationTokenSource? _detectionCts;

        private bool _detectMtuOnConnect;

        public MtuDetector(INetworkManager vpnConfig, YarkonEventReporter eventReporter)
        {
            _vpnConfig = vpnConfig;
            _eventReporter = eventReporter;
        }

        public bool IsBlocking()
        {
            return _detectMtuOnConnect;
        }

        public void SetBlocking(bool value)
        {
            _detectMtuOnConnect = value;
        }

        /// <summary>
        /// Registers a handler that kicks off MTU detection once the tunnel is
        /// connected, and cancels an in-flight detection when the connection is
        /// lost or a new attempt restarts. The handler does nothing while the
        /// feature is disabled.
        /// </summary>
        public void ApplyVpnBlock(IVpnConnection service)
        {
            service.AddStateChanged((_, args) =>
            {
                if (!IsBlocking()) return;

                if (args.GetState() == VPNConnectionState.Connected)
                {
                    var outerGatewayIp = service.GetAccountName();
                    var vpnInterface = service.GetVpnAdapter();
                    var protocol = service.GetProtocolType().ToString().ToLowerInvariant();
                    var newCts = new CancellationTokenSource();
                    // The swap is atomic, so a second Connected event supersedes the first
                    // detection; the older token is cancelled before its source is disposed.
                    var prevCts = Interlocked.Exchange(ref _detectionCts, newCts);
                    prevCts?.Cancel();
                    prevCts?.Dispose();

                    // Fire-and-forget: never block the state-change handler on a
                    // network probe that may stall for 2s on a dead port.
                    var token = newCts.Token;
                    // Both the cancellation path and ordinary failures are caught here, so nothing
                    // escapes the discarded task unobserved.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await DetectMtuAsync(outerGatewayIp, vpnInterface, protocol, token);
                        }
                        catch (OperationCanceledException)
                        {
                            Logger.Info("MTU detection: probing cancelled");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"MTU detection: unexpected error: {ex}");
                        }
                    });
                }

                // This is checked independently of the Connected branch; clearing the field
                // without disposal leaves the source to be collected.
                if (args.GetState().IsAnyOf(
                        VPNConnectionState.Searching,   // new attempt — reprobe
                        VPNConnectionState.Disconnected,
                        VPNConnectionState.Broken))
                {
                    // Stale MTU must not bleed into the next attempt
                    var cts = Interlocked.Exchange(ref _detectionCts, null);
                    // The source is only cancelled here, not disposed, because the detection task
                    // may still hold its token.
                    cts?.Cancel();
                }
            });
        }

        internal async Task DetectMtuAsync(string outerGatewayIp, INetworkAdapter? vpnInterface,
            string? protocol, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Reaching this point means no probe can run, so the event reports the baseline as the
            // fallback MTU.
            if (string.IsNullOrEmpty(outerGatewayIp))
            {
                Logger.Warn("MTU detection: no outer gateway IP available, skipping");
                ReportDetectionFailed("no_gateway_ip", protocol, sw.ElapsedMilliseconds);
                return;
            }

            // A null interface gives nothing to apply to, so it returns without an analytics
            // event.
            if (vpnInterface == null)
            {
                Logger.Warn("MTU detection: VPN interface is null, skipping");
                return;
            }

            // A null key disables both reading and writing the cache for this run; probing still
            // proceeds.
            var cacheKey = ResolveCacheKey();

            // Use cached MTU if the cache key matches and the entry hasn't expired
            if (cacheKey != null)
            {
                var cached = GetCachedMtuEntry(cacheKey);
                if (cached != null)
                {
                    Logger.Info($"MTU detection: using cached inner MTU={cached.Mtu} for key {cacheKey}");
                    // A cache hit skips probing entirely, so a stale but unexpired entry is
                    // applied for up to CacheTtl.
                    ApplyDetectedMtu(cached.Mtu, vpnInterface, protocol, outerGatewayIp, sw);
                    return;
                }
            }

            // MSS-clamping mode: probe the outer network path's PMTU by issuing a
            // TCP connect to the gateway and reading TCP_INFO.Mss post-handshake.
            // The inner MTU follows by subtracting the outer overhead (60 bytes).
            Logger.Info($"MTU detection: probing TCP {outerGatewayIp}:{ProbePort} (protocol={protocol})");
            var outerPmtu = await ProbeTcpMssAsync(outerGatewayIp, cancellationToken);

            // The probe returns 0 for every failure kind, so all of them are reported under the
            // same reason.
            if (outerPmtu <= 0)
            {
                Logger.Warn($"MTU detection: TCP probe to {outerGatewayIp}:{ProbePort} produced no MSS reading");
                ReportDetectionFailed("all_probes_timeout", protocol, sw.ElapsedMilliseconds, outerGatewayIp);
                return;
            }

            // Example: outer PMTU 1500 gives 1500 - 60 = 1440 raw, which is then clamped to MaxMtu
            // 1380.
            var inner = outerPmtu - OuterOverhead; // raw value, before clamp
            Logger.Info($"MTU detection: outer PMTU={outerPmtu} ⇒ raw inner MTU={inner} " +
                        $"(outer overhead={OuterOverhead})");

            // The result always falls in [MinMtu, MaxMtu], i.e. 580 to 1380, before it is cached
            // or applied.
            if (inner < MinMtu)
            {
                Logger.Warn($"MTU detection: raw inner MTU {inner} below floor {MinMtu}, " +
                            $"clamping up");
                inner = MinMtu;
            }
            else if (inner > MaxMtu)
            {
                Logger.Info($"MTU detection: Changing inner MTU {inner} down to {MaxMtu}");
                inner = MaxMtu;
            }

            // The clamped value is cached before applying, so a later hit reuses it even if this
            // apply fails.
            CacheMtu(cacheKey, inner);
            ApplyDetectedMtu(inner, vpnInterface, protocol, outerGatewayIp, sw);
        }

        private void ApplyDetectedMtu(int effective, INetworkAdapter? vpnInterface, string? protocol,
            string gatewayIp, System.Diagnostics.Stopwatch elapsedSw)
        {
            // WireGuardDefaultMtu and MaxMtu are equal, so every clamped-down WireGuard result
            // lands here without touching the adapter.
            if (protocol == "wireguard" &&
                effective == WireGuardDefaultMtu)
            {
                Logger.Info(
                    $"MTU detection: effective MTU {effective} equals baseline; " +
                    $"WireGuard interface {vpnInterface?.Name} already at baseline, " +
                    "skipping apply and BI report");
                return;
            }

            Logger.Info($"MTU detection: applying inner MTU {effective} to interface {vpnInterface?.Name}");
            var ok = TrySetInterfaceMtu(vpnInterface, effective);
            if (!ok)
            {
                ReportDetectionFailed("apply_failed", protocol, elapsedSw.ElapsedMilliseconds, gatewayIp, effective);
                return;
            }

            // The baseline value is not an adjustment, so it is not reported.
            if (effective == WireGuardDefaultMtu)
            {
                Logger.Info($"MTU detection: applied baseline MTU {effective} on {vpnInterface?.Name} " +
                            "— not reporting as an adjustment");
                return;
            }

            ReportMtuValueUpdated(effective);
        }

        /// <summary>
        /// TCP port probed on the gateway to read the path MTU via the TCP MSS
        /// known after the handshake.
        /// </summary>
        private const int ProbePort = 8301;

        /// <summary>Baseline MTU, also reported as the fallback when detection fails.</summary>
        private const int WireGuardDefaultMtu = 1380;

        /// <summary>Minimum MTU we'll apply.</summary>
        private const int MinMtu = 580;

        /// <summary>Maximum inner MTU we'll apply.</summary>
        private const int MaxMtu = 1380;

        /// <summary>
        /// Outer-packet overhead applied when converting outer PMTU → inner MTU:
        /// 20-byte outer IPv4 + 8-byte UDP + 32-byte WireGuard = 60 bytes.
        /// </summary>
        private const int OuterOverhead = 60;

        /// <summary>SIO_TCP_INFO ioctl code.</summary>
        private const int SioTcpInfo = -671088601;

        private async Task<int> ProbeTcpMssAsync(string outerGatewayIp, CancellationToken ct)
        {
            if (!IPAddress.TryParse(outerGatewayIp, out var address))
            {
                Logger.Warn($"MTU detection: outer gateway IP '{outerGatewayIp}' is not a valid IPv4/v6 address");
                return 0;
            }

            // The overhead and header arithmetic assume IPv4 headers, so IPv6 gateways are not
            // probed.
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                Logger.Warn($"MTU detection: outer gateway IP {address} is not IPv4 — not supported");
                return 0;
            }

            Socket sock;
            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (SocketException ex)
            {
                Logger.Warn($"MTU detection: socket() failed: {ex.SocketErrorCode} ({ex.Message})");
                return 0;
            }

            try
            {
                try
                {
                    // With Don't Fragment set, oversized segments are dropped rather than
                    // fragmented, so the path limit shows up in the MSS.
                    sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
                }
                catch (SocketException ex)
                {
                    Logger.Warn($"MTU detection: setsockopt(IP_DONTFRAGMENT) failed: {ex.SocketErrorCode} ({ex.Message})");
                    return 0;
                }

                try
                {
                    // Disabling Nagle sends the probe data without coalescing delays.
                    sock.NoDelay = true;
                }
                catch (SocketException ex)
                {
                    Logger.Warn($"MTU detection: setting TCP_NODELAY failed: {ex.SocketErrorCode} ({ex.Message})");
                    return 0;
                }

                const int timeoutMs = 2000;
                sock.SendTimeout = timeoutMs;
                sock.ReceiveTimeout = timeoutMs;

                // The linked source adds the 2s connect deadline on top of the caller's token; the
                // catch filters below tell the two apart so only caller cancellation propagates as
                // OperationCanceledException, while a deadline hit returns 0.
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(timeoutMs);

                try
                {
                    await sock.ConnectAsync(address, ProbePort, connectCts.Token);
                    Logger.Trace($"MTU detection: connected local={sock.LocalEndPoint} " +
                                 $"remote={sock.RemoteEndPoint}");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    Logger.Warn($"MTU detection: connect to {address}:{ProbePort} timed out after {timeoutMs}ms");
                    return 0;
                }
                catch (SocketException ex)
                {
                    Logger.Warn($"MTU detection: connect to {address}:{ProbePort} failed: {ex.SocketErrorCode} ({ex.Message})");
                    return 0;
                }

                // The payload is larger than any MSS, so the send has to be split into full-size
                // segments; this exercises the path after the handshake before the MSS is read. A
                // send failure is tolerated because the MSS is read regardless.
                var payload = new byte[16384];
                try
                {
                    var sent = await sock.SendAsync(new ReadOnlyMemory<byte>(payload), SocketFlags.None, ct);
                    Logger.Trace($"MTU detection: sent {sent}/{payload.Length} probe bytes");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (SocketException ex)
                {
                    Logger.Trace($"MTU detection: send to {address}:{ProbePort} returned {ex.SocketErrorCode} " +
                                 "(expected — continuing to read MSS)");
                }

                // Draining gives the peer time to answer or reset before TCP_INFO is sampled; it
                // waits at most four 500ms slices, so a silent peer adds about 2s.
                await DrainRecvBufferAsync(sock, ct);
                // The MSS is read while the socket is still open; the finally block disposes it
                // only after this returns.
                return ReadTcpMssAfterConnect(sock);
            }
            finally
            {
                try
                {
                    sock.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Warn($"MTU detection: socket dispose threw {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        private static async Task DrainRecvBufferAsync(Socket sock, CancellationToken ct)
        {
            var buf = new byte[1024];
            var total = 0;
            const int sliceMs = 500;
            const int slices = 4;
            for (var i = 0; i < slices; i++)
            {
                using var sliceCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                sliceCts.CancelAfter(sliceMs);
                try
                {
                    var bytesRead = await sock.ReceiveAsync(buf.AsMemory(), SocketFlags.None, sliceCts.Token);
                    // A zero-byte read means the peer closed the connection, so further slices
                    // would return immediately and are skipped.
                    if (bytesRead <= 0)
                    {
                        Logger.Trace($"MTU detection: drain: peer closed after {total} bytes " +
                                     $"(slice {i + 1}/{slices})");
                        return;
                    }
                    total += bytesRead;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // Slice timed out — keep draining.
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    // Slice timed out at the socket layer — keep draining.
                }
                catch (SocketException ex)
                {
                    // RST, ICMP unreachable, etc.
                    Logger.Trace($"MTU detection: drain ended with {ex.SocketErrorCode} after " +
                                 $"{total} bytes (slice {i + 1}/{slices})");
                    return;
                }
            }
            Logger.Trace($"MTU detection: drained {total} bytes (peer silent)");
        }

        /// <summary>
        /// After a TCP connect attempt, query the kernel's TCP_INFO via
        /// SIO_TCP_INFO and read the locally-known effective MSS — the
        /// `Mss` field of the TCP_INFO_v0 struct.
        ///
        /// Returns the outer PMTU (MSS + 40 bytes of IPv4 and TCP headers),
        /// or 0 on any failure (caller treats as no-value path).
        /// </summary>
        private static int ReadTcpMssAfterConnect(Socket sock)
        {
            int structSize;
            try
            {
                structSize = Marshal.SizeOf<TcpInfo>();
            }
            catch (Exception ex)
            {
                Logger.Error($"MTU detection: Marshal.SizeOf<TCP_INFO_v0> threw {ex.GetType().Name}: {ex.Message}");
                return 0;
            }
            // The input buffer is a single int holding 0, which requests version 0 of the TCP_INFO
            // structure that TcpInfo describes.
            var inBuf = new byte[sizeof(int)];   // [Version]=0
            var outBuf = new byte[structSize];
            int written;
            try
            {
                written = sock.IOControl(SioTcpInfo, inBuf, outBuf);
            }
            catch (SocketException ex)
            {
                Logger.Warn($"MTU detection: IOControl(SIO_TCP_INFO) failed: " +
                            $"{ex.SocketErrorCode} ({ex.Message})");
                return 0;
            }
            catch (PlatformNotSupportedException ex)
            {
                Logger.Warn($"MTU detection: IOControl(SIO_TCP_INFO) not supported on this " +
                            $"platform (needs Windows 10 1703+): {ex.Message}");
                return 0;
            }
            // A short write would leave the tail of outBuf zeroed, and Mss would then be read from
            // a partly filled struct.
            if (written < structSize)
            {
                Logger.Warn($"MTU detection: IOControl wrote {written}/{structSize} bytes — " +
                            $"unexpected, treating as failure");
                return 0;
            }
            TcpInfo info;
            try
            {
                info = PinAndMarshal<TcpInfo>(outBuf);
            }
            catch (Exception ex)
            {
                Logger.Error($"MTU detection: marshalling TCP_INFO_v0 failed: " +
                             $"{ex.GetType().Name}: {ex.Message}");
                return 0;
            }
            // A zero MSS would give an outer PMTU of 40, which the caller would clamp to MinMtu
            // and apply; treating it as failure avoids that.
            if (info.Mss == 0)
            {
                Logger.Warn("MTU detection: TCP_INFO.Mss = 0 — treating as failure");
                return 0;
            }
            // Convert TCP MSS → outer PMTU by adding IPv4(20)+TCP(20) headers.
            const int Ipv4TcpHeaders = 40;
            // Example: MSS 1400 gives an outer PMTU of 1440, which the caller turns into an inner
            // MTU of 1380.
            var outerPmtu = (int)info.Mss + Ipv4TcpHeaders;
            Logger.Info($"MTU detection: MSS={info.Mss}, outer PMTU={outerPmtu}");
            return outerPmtu;
        }

        /// <summary>
        /// Set the requested MTU on the VPN interface using the native
        /// GetIpInterfaceEntry / SetIpInterfaceEntry APIs, targeting the
        /// adapter's IPv4 sub-interface index.
        /// On success also flushes the PMTU destination cache so the new MTU takes
        /// effect immediately instead of being shadowed by a previously cached entry.
        /// Returns true if the call succeeded.
        /// </summary>
        internal bool TrySetInterfaceMtu(INetworkAdapter? vpnInterface, int mtu)
        {
            if (vpnInterface == null)
            {
                Logger.Warn("MTU detection: VPN interface is null, cannot apply MTU");
                return false;
            }
            try
            {
                // A negative index means the adapter has no IPv4 binding; the index selects the
                // IPv4 sub-interface row, not the adapter itself.
                var ipv4Index = vpnInterface.Ipv4Index;
                if (ipv4Index < 0)
                {
                    Logger.Warn($"MTU detection: VPN interface {vpnInterface.Name} has no IPv4 binding " +
                                $"(Ipv4Index={ipv4Index}); cannot apply MTU");
                    return false;
                }

                // Read-modify-write so only NlMtu is touched.
                var ipRow = new IpHelperNative.MIB_IPINTERFACE_ROW
                {
                    Family = 0x2, /* AF_INET */
                    InterfaceIndex = (uint)ipv4Index
                };
                var result = RouteManager.GetIpInterfaceEntry(ref ipRow);
                if (result != 0)
                {
                    Logger.Warn($"MTU detection: GetIpInterfaceEntry failed with error {result}");
                    return false;
                }
                ipRow.NlMtu = (uint)mtu;
                result = RouteManager.SetIpInterfaceEntry(ref ipRow);
                if (result != 0)
                {
                    Logger.Warn($"MTU detection: SetIpInterfaceEntry failed with error {result}");
                    return false;
                }
                Logger.Info($"MTU detection: applied MTU={mtu} via native API");

                // Drop cached PMTU entries so the new MTU applies right away.
                FlushIpPathTable();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"MTU detection: failed to apply MTU={mtu} to interface {vpnInterface.Name}: {ex.Message}");
                return false;
            }
        }

        private void ReportMtuValueUpdated(int newValue)
        {
            try
            {
                _eventReporter?.ReportEvent(ReportingEvent.BuildMtuValueUpdatedEvent(newValue));
            }
            catch (Exception ex)
            {
                Logger.Warn($"MTU detection: failed to report mtu|value-updated event: {ex.Message}");
            }
        }

        private void ReportDetectionFailed(string reason, string? protocol, long durationMs,
            string? gatewayIp = null, int? legacyProbeCount = null)
        {
            try
            {
                _eventReporter?.ReportEvent(ReportingEvent.BuildMtuDetectionFailedEvent(
                    reason: reason,
                    protocol: protocol,
                    fallbackMtu: WireGuardDefaultMtu,
                    durationMs: durationMs,
                    gatewayIp: gatewayIp,
                    legacyProbeCount: legacyProbeCount));
            }
            catch (Exception ex)
            {
                Logger.Warn($"MTU detection: failed to report mtu|detection-failed event: {ex.Message}");
            }
        }

        /// <summary>
        /// Ask the OS to clear the IPv4 path table (cached destination info). Needed
        /// after an adapter MTU change so TCP reopens with recomputed MSS instead
        /// of reusing a stale PMTU cache entry.
        /// </summary>
        private static void FlushIpPathTable()
        {
            // The argument 2 is the AF_INET family, matching the IPv4 row set above.
            var rc = RouteManager.FlushIpPathTable(2);
            if (rc == 0)
            {
                Logger.Info("MTU detection: flushed PMTU destination cache via FlushIpPathTable");
            }
            else
            {
                Logger.Warn($"MTU detection: FlushIpPathTable failed with error {rc}");
            }
        }

        /// <summary>
        /// Build a cache key from the default gateway MAC address (via ARP table).
        /// Returns null if the gateway IP or MAC cannot be determined.
        /// </summary>
        internal string? ResolveCacheKey()
        {
            try
            {
                var gatewayIp = _vpnConfig.GetLocalAddress();
                // IPAddress.Any counts as unknown, like null, so no key is built for an
                // unspecified local address.
                if (gatewayIp == null || gatewayIp.Equals(IPAddress.Any))
                {
                    Logger.Trace("MTU detection: no cached gateway address available for cache key");
                    return null;
                }

                var arpTable = new ArpTable();
                arpTable.Refresh();
                var gatewayMac = arpTable.FindPhysicalAddressByIPAddress(gatewayIp);
                // An all-zero MAC is an unresolved ARP entry and would make unrelated networks
                // share one cache key.
                if (gatewayMac == null || gatewayMac.All(b => b == 0))
                {
                    Logger.Trace($"MTU detection: could not resolve gateway MAC for {gatewayIp}");
                    return null;
                }

                // The key is the hyphen-separated hex form of the MAC bytes.
                var key = BitConverter.ToString(gatewayMac);
                Logger.Trace($"MTU detection: resolved cache key = {key} (gateway {gatewayIp})");
                return key;
            }
            catch (Exception ex)
            {
                Logger.Warn($"MTU detection: failed to get cache key: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns a valid (non-expired) cached MTU entry for the given key, or null.
        /// </summary>
        private static CachedMtu? GetCachedMtuEntry(string cacheKey)
        {
            if (MtuCache.TryGetValue(cacheKey, out var cached))
            {
                // An expired entry is removed on read, so the cache only shrinks when a lookup
                // hits that key.
                if (DateTime.UtcNow - cached.DetectedAt < CacheTtl)
                {
                    return cached;
                }
                MtuCache.TryRemove(cacheKey, out _);
            }
            return null;
        }

        private static void CacheMtu(string? cacheKey, int mtu)
        {
            if (cacheKey == null)
            {
                Logger.Trace("MTU detection: skipping cache, no cache key available");
                return;
            }
            // The indexer overwrites any existing entry and resets its timestamp to now.
            MtuCache[cacheKey] = new CachedMtu(mtu, DateTime.UtcNow);
        }

        private static T PinAndMarshal<T>(byte[] data) where T : struct
        {
            // Pinning keeps the buffer from moving while PtrToStructure reads from its raw
            // address.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Field order and types must match the native TCP_INFO_v0 layout exactly, since it is
        /// marshalled straight from the ioctl output; reordering or retyping any field shifts Mss
        /// and everything after it.
        /// </summary>
        private struct TcpInfo
        {
            public uint State;
            public uint Mss;
            public ulong ConnectionTimeMs;
            public byte TimestampsEnabled;
            public uint RttUs;
            public uint MinRttUs;
            public uint BytesInFlight;
            public uint Counter1;
            public uint Counter2;
            public uint Counter3;
            public uint Counter4;
            public ulong Counter5;
            public ulong Counter6;
            public uint Counter7;
            public uint Counter8;
            public uint Counter9;
            public uint Counter10;
            public uint Counter11;
            public byte Flag;
        }
    }
}
