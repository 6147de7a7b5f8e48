/*
 * Redirects DNS queries sent to port 53 to one configured resolver and passes the resolver's reply
 * to a PacketHandler callback, which injects it back toward the client. HandleQuery parses the
 * payload and checks the enabled state under a lock. It then either serves a short-lived cached
 * reply or starts a relay over a fresh UDP socket, and it does not await either task. When
 * injection reports the client endpoint closed, the reply is cached by question, so a repeat query
 * within ten seconds needs no new round trip. Enable and Disable switch redirection on and off,
 * and disabling clears the cache.
 */
using DnsQuestions;
using DnsMessaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ChinaProbeResults;
using NLog;
using DnsLogging;
using PacketHandling;
using ApplyResult = global::PacketHandling.InjectionResult;

namespace DnsRedirection
{
    /// <summary>
    /// _enabled and _endpoint are read and written only under _sync. The cache is a concurrent
    /// dictionary, but entries are added only under the same lock after _enabled is checked.
    /// </summary>
    public class DnsRedirector
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("dns");

        /// <summary>
        /// The timeout starts when the CancellationTokenSource is created before the send, so time
        /// spent sending counts toward these 10 seconds.
        /// </summary>
        private static readonly TimeSpan s_sendReceiveTimeout = TimeSpan.FromMilliseconds(10000);
        /// <summary>
        /// A reply stored at time t is served for a query at t+9.9s but not at t+10s. Cleanup drops
        /// entries at 10 seconds or more.
        /// </summary>
        private const double s_responseCacheTtlSeconds = 10;
        /// <summary>
        /// When this cap is reached, expired entries are purged first, and a new reply is skipped
        /// if the cache is still full.
        /// </summary>
        private const int s_maxCacheSize = 1000;

        private readonly object _sync = new();
        private readonly PacketHandler _injectionCallback;
        /// <summary>
        /// Keyed by GetSimpleCacheKeyOrNull's string. The value holds the raw reply bytes and the
        /// UTC time they were stored.
        /// </summary>
        private readonly ConcurrentDictionary<string, (byte[] ResponseData, DateTime Timestamp)> _responseCache;

        private bool _enabled;
        /// <summary>
        /// The resolver that queries are relayed to. It is null while disabled.
        /// </summary>
        private IPEndPoint _endpoint;

        /// <summary>
        /// A null callback is logged and rejected, so _injectionCallback is always set once
        /// construction succeeds.
        /// </summary>
        public DnsRedirector(PacketHandler injectionCallback)
        {
            _responseCache = new ConcurrentDictionary<string, (byte[] ResponseData, DateTime Timestamp)>();

            if (injectionCallback == null)
            {
                _logger.Error("injectionCallback parameter is absent");
                throw new ArgumentNullException(nameof(injectionCallback));
            }

            _injectionCallback = injectionCallback;
        }

        /// <summary>
        /// Returns false and changes nothing if already enabled, so a second Enable with another
        /// endpoint keeps the first one. The caller must hold _sync.
        /// </summary>
        private bool EnableCore(IPEndPoint endpoint)
        {
            if (_enabled) return false;

            _endpoint = endpoint;
            _enabled = true;

            _logger.Info("[DnsRedirector] ------------------------------ Enabled ------------------------------");

            return true;
        }

        /// <summary>
        /// Clearing the cache here stops replies from an earlier resolver being served after
        /// re-enabling. The caller must hold _sync.
        /// </summary>
        private bool DisableCore()
        {
            if (!_enabled) return false;

            _enabled = false;
            _endpoint = null;
            _responseCache.Clear();

            _logger.Info("[DnsRedirector] ------------------------------ Disabled ------------------------------");

            return true;
        }

        public bool Enable(IPEndPoint endpoint)
        {
            lock (_sync)
            {
                return EnableCore(endpoint);
            }
        }

        public bool Disable()
        {
            lock (_sync)
            {
                return DisableCore();
            }
        }

        /// <summary>
        /// Any parse exception is logged with a hex dump and the flow, then turned into null, so
        /// callers treat malformed data as not DNS.
        /// </summary>
        private DnsMessage ParseDnsMessageOrNull(IPEndPoint local, IPEndPoint remote, byte[] data)
        {
            try
            {
                var dnsMessage = DnsMessage.Parse(data);
                return dnsMessage;
            }
            catch (Exception exception)
            {
                _logger.Warn(exception,
                    "[DnsRedirector] Failed to parse DnsMessage: " + DnsFormatter.FormatHexDump(data) + "; " +
                    DnsFormatter.FormatFlow(local, remote, true, false));
                return null;
            }
        }

        /// <summary>
        /// Relays one query by sending the client's payload unchanged, waiting for a single
        /// datagram and injecting it through the callback. Replies from another endpoint, with a
        /// different transaction id, or arriving after the timeout are dropped with a warning.
        /// Every exception is caught and logged, because HandleQuery never awaits this task.
        /// </summary>
        private async Task ProcessDnsRequestAsync(ulong id, IPEndPoint local, IPEndPoint remote, byte[] payload, byte[] options,
            IPEndPoint targetServerAddress, PacketHandler injectionCallback,
            DnsMessage dnsMessage)
        {
            using var timeoutCts = new CancellationTokenSource(s_sendReceiveTimeout);

            try
            {
                // A new socket per query gets its own local port, so the only datagram expected on
                // it is the reply to this payload.
                using (var relayClient = new UdpClient(AddressFamily.InterNetwork))
                {
                    int sentBytes = await relayClient.SendAsync(payload, payload.Length, targetServerAddress).ConfigureAwait(false);
                    // A short send ends the relay without injecting anything, so the client gets
                    // no reply from this path.
                    if (sentBytes != payload.Length)
                    {
                        _logger.Error($"[DnsRedirector] id={id} Failed to send DNS request to {targetServerAddress}");
                        return;
                    }

                    UdpReceiveResult result;
                    try
                    {
                        // Wait for a DNS reply
                        result = await relayClient.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.Warn(
                            $"[DnsRedirector] id={id} timed out after {s_sendReceiveTimeout.TotalMilliseconds} msec, waiting for dns request {DnsFormatter.FormatDnsMessage(dnsMessage)}");
                        return;
                    }

                    // IPEndPoint equality compares address and port, so a datagram from the
                    // resolver's address on another port is rejected too.
                    if (!result.RemoteEndPoint.Equals(targetServerAddress))
                    {
                        _logger.Warn(
                            $"[DnsRedirector] id={id} Received unexpected result. " +
                            $"Expected: {DnsFormatter.FormatEndpoint(targetServerAddress, false, "<null>")}, " +
                            $"Received from: {DnsFormatter.FormatEndpoint(result.RemoteEndPoint, false, "<null>")}. " +
                            $"Original dns message: {DnsFormatter.FormatDnsMessage(dnsMessage)}");
                        return;
                    }

                    // Failures here are logged against the client flow (local, remote), not
                    // against the resolver.
                    DnsMessage dnsReplyMessage = ParseDnsMessageOrNull(local, remote, result.Buffer);
                    if (dnsReplyMessage is null)
                    {
                        // An unparseable reply is still passed on raw; the transaction-id check
                        // and caching below are skipped for it.
                        ApplyResult rawInjectionResult =
                            injectionCallback?.Invoke(id, remote, result.Buffer, options) ?? ApplyResult.Failed;

                        if (rawInjectionResult == ApplyResult.Success)
                        {
                            _logger.Warn(
                                $"[DnsRedirector] id={id} Failed to parse DNS reply; injected raw response.");
                        }
                        else
                        {
                            _logger.Warn(
                                $"[DnsRedirector] id={id} Failed to parse DNS reply and raw injection failed with {rawInjectionResult}.");
                        }

                        return;
                    }

                    // Keeps an unrelated or stale datagram from being injected as this query's
                    // answer; for example, expected id 4660 and received 4661 is dropped.
                    if (dnsReplyMessage.Id != dnsMessage.Id)
                    {
                        _logger.Warn(
                            $"[DnsRedirector] id={id} Received a reply with mismatched transaction id. " +
                            $"Expected: {dnsMessage.Id}, Received: {dnsReplyMessage.Id} " +
                            $"Original DnsMessage: {DnsFormatter.FormatDnsMessage(dnsMessage)}, " +
                            $"Reply DnsMessage: {DnsFormatter.FormatDnsMessage(dnsReplyMessage)}");
                        return;
                    }

                    _logger.Info($"[DnsRedirector] id={id} Received response. " +
                                 $"Original DnsMessage: {DnsFormatter.FormatDnsMessage(dnsMessage)}, " +
                                 $"Reply DnsMessage: {DnsFormatter.FormatDnsMessage(dnsReplyMessage)}");

                    // The reply bytes are injected unchanged because the forwarded payload carried
                    // the client's own transaction id.
                    ApplyResult injectionResult =
                        injectionCallback?.Invoke(id, remote, result.Buffer, options) ?? ApplyResult.Failed;
                    // Only EndpointClosed leads to caching, so the next identical query within the
                    // TTL can be answered by ProcessCachedResponseAsync.
                    if (injectionResult == ApplyResult.EndpointClosed)
                    {
                        string cacheKey = GetSimpleCacheKeyOrNull(dnsMessage);
                        if (cacheKey != null)
                        {
                            bool cacheEntryAdded = false;
                            bool cacheFull = false;

                            lock (_sync)
                            {
                                // Rechecking _enabled under the lock keeps a reply that arrives
                                // after Disable from refilling the cleared cache.
                                if (_enabled)
                                {
                                    // Cleanup runs only when the cap is hit, so stale entries can
                                    // stay below it. HandleQuery still removes them by age when
                                    // they are looked up.
                                    if (_responseCache.Count >= s_maxCacheSize)
                                        CleanupExpiredResponseCacheEntries();

                                    if (_responseCache.Count < s_maxCacheSize)
                                    {
                                        // The indexer overwrites any earlier reply for the same
                                        // key and refreshes its timestamp.
                                        _responseCache[cacheKey] = (result.Buffer, DateTime.UtcNow);
                                        cacheEntryAdded = true;
                                    }
                                    else
                                    {
                                        cacheFull = true;
                                    }
                                }
                            }

                            if (cacheEntryAdded)
                            {
                                _logger.Info(
                                    $"[DnsRedirector] id={id} Endpoint closed, cached response for {cacheKey}. {DnsFormatter.FormatDnsMessage(dnsReplyMessage)}");
                            }
                            else if (cacheFull)
                            {
                                _logger.Warn($"[DnsRedirector] id={id} Response cache full ({s_maxCacheSize}), " +
                                             $"skipping cache for {cacheKey}.");
                            }
                        }
                    }
                    else if (injectionResult != ApplyResult.Success)
                    {
                        _logger.Warn($"[DnsRedirector] id={id} Injection failed with result {injectionResult}, not caching. " +
                                     $"{DnsFormatter.FormatDnsMessage(dnsReplyMessage)}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Warn(
                    $"[DnsRedirector] id={id} Operation was canceled for dns request {DnsFormatter.FormatDnsMessage(dnsMessage)}");
            }
            catch (SocketException se)
            {
                _logger.Warn($"[DnsRedirector] id={id} Socket error processing DNS request: {se.Message} (Error code: {se.SocketErrorCode})");
            }
            catch (ObjectDisposedException ode)
            {
                _logger.Warn($"[DnsRedirector] id={id} Object disposed error processing DNS request: {ode.Message}");
            }
            catch (Exception exception)
            {
                _logger.Warn($"[DnsRedirector] id={id} Exception processing DNS request: {exception.Message}, Stack trace: {exception.StackTrace}");
            }
        }

        /// <summary>
        /// Returns true when the query has been taken over, either served from cache or relayed in
        /// the background. Returns false for null endpoints, a port other than 53, unparseable
        /// data, a non-query, a disabled redirector, or a query already aimed at the configured
        /// resolver.
        /// </summary>
        public bool HandleQuery(ulong id, IPEndPoint local, IPEndPoint remote, byte[] payload, byte[] options)
        {
            if (local is null || remote is null)
            {
                _logger.Trace("[DnsRedirector] Remote or local parameters are null");
                return false;
            }

            // Check if this is a DNS port (53)
            if (remote.Port != 53)
            {
                return false;
            }

            DnsMessage dnsMessage = ParseDnsMessageOrNull(local, remote, payload);
            if (dnsMessage is null)
            {
                return false;
            }

            if (!dnsMessage.IsQuery)
            {
                _logger.Warn(
                    $"[DnsRedirector] Received a non-query DNS message: {DnsFormatter.FormatDnsMessage(dnsMessage)}, " +
                    $"{DnsFormatter.FormatFlow(local, remote, true, false)}");
                return false;
            }

            IPEndPoint targetServerAddress = null;
            PacketHandler injectionCallback = null;

            lock (_sync)
            {
                if (!_enabled)
                {
                    return false;
                }

                // Traffic already addressed to the resolver passes through, so it is never relayed
                // to that same resolver.
                if (remote.Equals(_endpoint))
                {
                    _logger.Info(
                        $"[DnsRedirector] id={id} Skipped: {DnsFormatter.FormatFlow(local, remote, true, false)} {DnsFormatter.FormatDnsMessage(dnsMessage)}");
                    return false;
                }

                // Copied under the lock so the relay keeps a consistent endpoint even if Disable
                // runs right after.
                targetServerAddress = _endpoint;
                injectionCallback = _injectionCallback;
            }

            _logger.Info(
                $"[DnsRedirector] id={id} Processing: {DnsFormatter.FormatFlow(local, remote, true, false)} {DnsFormatter.FormatDnsMessage(dnsMessage)}");

            string cacheKey = GetSimpleCacheKeyOrNull(dnsMessage);
            // TryRemove makes each cached reply single-use: it is taken out whether fresh or
            // stale. A reply stored at t serves one query at t+4s, and the next identical query is
            // relayed again.
            if (cacheKey != null && _responseCache.TryRemove(cacheKey, out var cachedEntry))
            {
                if ((DateTime.UtcNow - cachedEntry.Timestamp).TotalSeconds < s_responseCacheTtlSeconds)
                {
                    ProcessCachedResponseAsync(id, remote, options, cachedEntry.ResponseData, cacheKey, dnsMessage,
                        injectionCallback);
                    return true;
                }
            }

            // Not awaited, so the task reports its outcome only through the log.
            ProcessDnsRequestAsync(id, local, remote, payload, options, targetServerAddress, injectionCallback, dnsMessage);

            return true;
        }

        /// <summary>
        /// Applies HandleQuery's endpoint, port and state checks without parsing the payload, so a
        /// non-DNS packet or a response on port 53 can still return true here.
        /// </summary>
        public bool ShouldRedirect(ulong id, IPEndPoint local, IPEndPoint remote, byte[] payload, byte[] options)
        {
            if (local is null || remote is null)
            {
                _logger.Trace("[DnsRedirector] Remote or local parameters are null");
                return false;
            }

            // Check if this is a DNS port (53)
            if (remote.Port != 53)
            {
                return false;
            }

            lock (_sync)
            {
                if (!_enabled)
                {
                    return false;
                }

                return !remote.Equals(_endpoint);
            }
        }

        /// <summary>
        /// Task.Yield hands control back to HandleQuery before the callback runs, so injection
        /// happens off the caller's stack.
        /// </summary>
        private async Task ProcessCachedResponseAsync(ulong id, IPEndPoint remote, byte[] options,
            byte[] response, string cacheKey, DnsMessage originalMessage,
            PacketHandler injectionCallback)
        {
            await Task.Yield();

            try
            {
                // The cached bytes carry the transaction id of the query that produced them.
                // Rewriting it to this query's id lets the client match the reply.
                var dnsResponse = AdjustDnsResponseIdForClientRequest(response, originalMessage.Id);
                ApplyResult injectionResult =
                    injectionCallback?.Invoke(id, remote, dnsResponse, options) ?? ApplyResult.Failed;

                if (injectionResult == ApplyResult.Success)
                {
                    _logger.Info($"[DnsRedirector] id={id} Served cached response for {cacheKey}. " +
                                 $"{DnsFormatter.FormatDnsMessage(originalMessage)}");
                }
                else
                {
                    _logger.Warn(
                        $"[DnsRedirector] id={id} Failed to inject cached response for {cacheKey}. " +
                        $"{DnsFormatter.FormatDnsMessage(originalMessage)}");
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception,
                    $"[DnsRedirector] id={id} Exception while injecting cached response for {cacheKey}. " +
                    $"{DnsFormatter.FormatDnsMessage(originalMessage)}");
            }
        }

        /// <summary>
        /// Judges every entry against one fixed instant. An entry exactly 10 seconds old counts as
        /// expired, matching the strict &lt; test used when serving. Runs under _sync from the
        /// caching path.
        /// </summary>
        private void CleanupExpiredResponseCacheEntries()
        {
            var now = DateTime.UtcNow;
            var expiredKeys = new List<string>();

            foreach (var kvp in _responseCache)
            {
                if ((now - kvp.Value.Timestamp).TotalSeconds >= s_responseCacheTtlSeconds)
                {
                    expiredKeys.Add(kvp.Key);
                }
            }

            foreach (string expiredKey in expiredKeys)
            {
                _responseCache.TryRemove(expiredKey, out _);
            }
        }

        /// <summary>
        /// Uses only the first question and ignores any others. The trailing dot is trimmed and the
        /// name lower-cased, so "Example.COM." and "example.com" share a key, joined with type and
        /// class by underscores. A message with no questions returns null, which turns caching off
        /// for it.
        /// </summary>
        private static string GetSimpleCacheKeyOrNull(DnsMessage dnsMessage)
        {
            var firstQuestion = dnsMessage.Questions?.FirstOrDefault();
            if (firstQuestion == null)
            {
                return null;
            }

            string domainName = firstQuestion.Name.ToString().TrimEnd('.').ToLowerInvariant();
            return $"{domainName}_{firstQuestion.Type}_{firstQuestion.Class}";
        }

        /// <summary>
        /// Copies the reply and overwrites its first two bytes, the big-endian DNS header ID; id
        /// 0x1234 writes 0x12 then 0x34. The cached array itself is left unchanged.
        /// </summary>
        private static byte[] AdjustDnsResponseIdForClientRequest(byte[] response, ushort clientTransactionId)
        {
            byte[] adjustedResponse = new byte[response.Length];
            Buffer.BlockCopy(response, 0, adjustedResponse, 0, response.Length);

            adjustedResponse[0] = (byte) (clientTransactionId >> 8);
            adjustedResponse[1] = (byte) (clientTransactionId & 0xFF);

            return adjustedResponse;
        }

        /// <summary>
        /// Read under the lock so it reflects the latest Enable or Disable.
        /// </summary>
        public bool IsEnabled()
        {
            lock (_sync)
            {
                return _enabled;
            }
        }
    }
}
