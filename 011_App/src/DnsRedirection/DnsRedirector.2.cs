/*
 * Intercepts outgoing UDP queries to port 53, forwards them to a configured server, and hands the
 * reply to an injection callback that delivers it back to the original requester. TryRedirectQuery
 * is the entry point. It parses the payload and checks under syncRoot that redirection is enabled
 * and the destination is not the target itself. It then either serves a single-use cached reply or
 * starts ForwardQueryAsync without awaiting it. Enable and Disable flip the shared enabled flag
 * and target address under the same lock, and Disable also empties the cache. Replies are cached
 * only when the callback reports EndpointClosed, so the next identical question can be answered
 * locally within ten seconds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using NLog;
using static DnsDiagnostics.DnsFormatter;

namespace DnsRedirection
{
    public class DnsRedirector
    {
        /// <summary>
        /// The timer starts when the CancellationTokenSource is created just before the send, and
        /// only ReceiveAsync is given the token, so this bounds the wait for a reply.
        /// </summary>
        private const int RequestTimeoutMs = 10000;
        /// <summary>
        /// Once this many entries exist, a new reply is stored only if RemoveExpiredEntries frees
        /// room.
        /// </summary>
        private const int MaxCacheEntries = 1000;
        /// <summary>
        /// Lookup serves entries strictly younger than this and the purge drops entries at or above
        /// it, so an entry exactly 10 s old counts as expired in both places.
        /// </summary>
        private const double CacheTtlSeconds = 10;

        private static readonly Logger Log = LogManager.GetLogger("dns");
        /// <summary>
        /// Guards enabled and targetServer, and the enabled check before cache writes; the cache
        /// itself is a ConcurrentDictionary and is also read outside the lock.
        /// </summary>
        private readonly object syncRoot;
        private readonly InjectionCallback callback; // injection callback
        private bool enabled;
        private IPEndPoint targetServer; // target server address
        /// <summary>
        /// Keyed by GetCacheKey; each value holds the raw reply bytes and the UTC time they were
        /// stored.
        /// </summary>
        private readonly ConcurrentDictionary<string, (byte[] responseBytes, DateTime cachedAt)> responseCache;

        /// <summary>
        /// Rejects a null callback, so callback is non-null for every constructed instance; the
        /// async paths still guard with ?. and map null to Failed.
        /// </summary>
        public DnsRedirector(InjectionCallback injectionCallback)
        {
            syncRoot = new object();
            responseCache = new ConcurrentDictionary<string, (byte[], DateTime)>();

            if (injectionCallback == null)
            {
                Log.Error("injectionCallback parameter is absent");
                throw new ArgumentNullException(nameof(injectionCallback));
            }

            callback = injectionCallback;
        }

        /// <summary>
        /// Returns false without changing the target when already enabled, so a second Enable with
        /// another address is ignored until Disable runs. Caller must hold syncRoot.
        /// </summary>
        private bool EnableCore(IPEndPoint serverAddress)
        {
            if (enabled)
            {
                return false;
            }

            targetServer = serverAddress;
            enabled = true;

            Log.Info("[DnsRedirector] ------------------------------ Enabled ------------------------------");

            return true;
        }

        /// <summary>
        /// Clearing the cache here keeps replies obtained from the old target from being served
        /// after a later Enable with another server.
        /// </summary>
        private bool DisableCore()
        {
            if (!enabled)
            {
                return false;
            }

            enabled = false;
            targetServer = null;
            responseCache.Clear();

            Log.Info("[DnsRedirector] ------------------------------ Disabled ------------------------------");

            return true;
        }

        /// <summary>
        /// Returns true only on the disabled-to-enabled transition.
        /// </summary>
        public bool Enable(IPEndPoint serverAddress)
        {
            lock (syncRoot)
            {
                return EnableCore(serverAddress);
            }
        }

        /// <summary>
        /// In-flight ForwardQueryAsync tasks keep running with the target they copied, but skip
        /// caching once enabled is false.
        /// </summary>
        public bool Disable()
        {
            lock (syncRoot)
            {
                return DisableCore();
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so callers treat unparsable bytes as not handled; the
        /// endpoints are used only in the warning.
        /// </summary>
        private DnsMessage TryParseMessage(IPEndPoint local, IPEndPoint remote, byte[] payload)
        {
            try
            {
                return DnsMessage.jeTg3DJGMdM(payload);
            }
            catch (Exception f)
            {
                Log.Warn(f, $"[DnsRedirector] Failed to parse DnsMessage: {payload}; {FormatEndpointPair(local, remote, true, false)}");
                return null;
            }
        }

        /// <summary>
        /// Runs detached from TryRedirectQuery, so it catches everything itself. It sends the
        /// original bytes unchanged from a fresh IPv4 UdpClient and reads one datagram. It checks
        /// that the datagram came from the target, parses it, and matches its uNLg3xoPAX4 value
        /// against the query's. Only then does it pass the raw reply to the callback.
        /// </summary>
        private async Task ForwardQueryAsync(
            ulong id,
            IPEndPoint local,
            IPEndPoint remote,
            byte[] payload,
            byte[] options,
            IPEndPoint targetServerAddress,
            InjectionCallback injectionCallback,
            DnsMessage dnsMessage)
        {
            using (var timeoutCts = new CancellationTokenSource(RequestTimeoutMs))
            {
                try
                {
                    using (var udpClient = new UdpClient(AddressFamily.InterNetwork))
                    {
                        // A short send count drops the query; there is no retry.
                        if (await udpClient.SendAsync(payload, payload.Length, targetServerAddress).ConfigureAwait(false) != payload.Length)
                        {
                            Log.Error($"[DnsRedirector] id={id} Failed to send DNS request to {targetServerAddress}");
                            return;
                        }

                        UdpReceiveResult result;
                        try
                        {
                            // A timeout is caught here, so the outer OperationCanceledException
                            // handler sees only other cancellations.
                            result = await udpClient.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            Log.Warn($"[DnsRedirector] id={id} timed out after {RequestTimeoutMs} msec, waiting for dns request {FormatMessage(dnsMessage)}");
                            return;
                        }

                        // Only the first datagram is examined. IPEndPoint.Equals compares address
                        // and port, so a reply from the right host but another port also ends the
                        // request.
                        if (!result.RemoteEndPoint.Equals(targetServerAddress))
                        {
                            Log.Warn(
                                $"[DnsRedirector] id={id} Received unexpected result. Expected: {FormatEndpoint(targetServerAddress, false, "<null>")}, " +
                                $"Received from: {FormatEndpoint(result.RemoteEndPoint, false, "<null>")}. " +
                                $"Original dns message: {FormatMessage(dnsMessage)}");
                            return;
                        }

                        var reply = TryParseMessage(local, remote, result.Buffer);
                        if (reply == null)
                        {
                            Log.Warn($"[DnsRedirector] id={id} Failed to parse DNS reply.");
                            return;
                        }

                        // Validate transaction ID match
                        if (reply.uNLg3xoPAX4() != dnsMessage.uNLg3xoPAX4())
                        {
                            Log.Warn(
                                $"[DnsRedirector] id={id} Received a reply with mismatched transaction id. " +
                                $"Expected: {dnsMessage.uNLg3xoPAX4()}, Received: {reply.uNLg3xoPAX4()} " +
                                $"Original DnsMessage: {FormatMessage(dnsMessage)}, " +
                                $"Reply DnsMessage: {FormatMessage(reply)}");
                            return;
                        }

                        Log.Info(
                            $"[DnsRedirector] id={id} Received response. " +
                            $"Original DnsMessage: {FormatMessage(dnsMessage)}, " +
                            $"Reply DnsMessage: {FormatMessage(reply)}");

                        // A null callback yields Failed. The raw received buffer, not a
                        // re-serialized reply, is what gets injected and possibly cached.
                        var injectionResult = injectionCallback?.Invoke(id, remote, result.Buffer, options) ?? FilterVerdict.Failed;

                        // Cache response when the endpoint has closed
                        if (injectionResult == FilterVerdict.EndpointClosed)
                        {
                            // A query with no question gets a null key, and its reply is neither
                            // cached nor logged as skipped.
                            var cacheKey = GetCacheKey(dnsMessage);
                            if (cacheKey != null)
                            {
                                bool cached = false;
                                bool cacheFull = false;
                                // Checking enabled under the lock keeps a reply that arrives after
                                // Disable from refilling the cache Disable just cleared.
                                lock (syncRoot)
                                {
                                    if (enabled)
                                    {
                                        // The purge runs only when the cache is full, and no fresh
                                        // entry is evicted: with 1000 entries of which 3 are older
                                        // than 10 s, the purge leaves 997 and this reply becomes
                                        // the 998th; with none expired, this reply is dropped.
                                        if (responseCache.Count >= MaxCacheEntries)
                                        {
                                            RemoveExpiredEntries();
                                        }

                                        if (responseCache.Count < MaxCacheEntries)
                                        {
                                            // Indexer assignment replaces any existing entry for
                                            // the same key with the newer reply and timestamp.
                                            responseCache[cacheKey] = (result.Buffer, System.DateTime.UtcNow);
                                            cached = true;
                                        }
                                        else
                                        {
                                            cacheFull = true;
                                        }
                                    }
                                }

                                if (cached)
                                {
                                    Log.Info($"[DnsRedirector] id={id} Endpoint closed, cached response for {cacheKey}. {FormatMessage(reply)}");
                                }
                                else if (cacheFull)
                                {
                                    Log.Warn($"[DnsRedirector] id={id} Response cache full ({MaxCacheEntries}), " +
                                        $"skipping cache for {cacheKey}.");
                                }
                            }
                        }
                        else if (injectionResult != FilterVerdict.Injected)
                        {
                            // Injected is the success case and needs no log; any verdict other
                            // than Injected or EndpointClosed is reported but not cached.
                            Log.Warn(
                                $"[DnsRedirector] id={id} Injection failed with result {injectionResult}, not caching. " +
                                $"{FormatMessage(reply)}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached for cancellations outside the guarded ReceiveAsync call.
                    Log.Warn($"[DnsRedirector] id={id} Operation was canceled for dns request {FormatMessage(dnsMessage)}");
                }
                catch (SocketException ex)
                {
                    Log.Warn($"[DnsRedirector] id={id} Socket error processing DNS request: {ex.Message} (Error code: {ex.SocketErrorCode})");
                }
                catch (ObjectDisposedException ex)
                {
                    Log.Warn($"[DnsRedirector] id={id} Object disposed error processing DNS request: {ex.Message}");
                }
                catch (Exception ex)
                {
                    // Catch-all so the discarded task never ends faulted.
                    Log.Warn($"[DnsRedirector] id={id} Exception processing DNS request: {ex.Message}, Stack trace: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Returns true when it has taken over the query, meaning a cached or forwarded reply will
        /// go through the callback; false leaves the packet to the caller. Checks run in order:
        /// null endpoints, port 53, parse, CR3g3L6jhu2, then enabled state and target under the
        /// lock.
        /// </summary>
        public bool TryRedirectQuery(ulong id, IPEndPoint local, IPEndPoint remote, byte[] payload, byte[] options)
        {
            if (local == null || remote == null)
            {
                Log.Trace("[DnsRedirector] Remote or local parameters are null");
                return false;
            }
            // Only the destination port is checked here, not the address.
            if (remote.Port != 53)
            {
                return false;
            }

            var message = TryParseMessage(local, remote, payload);
            if (message == null)
            {
                return false;
            }

            // Parsed messages for which CR3g3L6jhu2 returns false are logged and not redirected.
            if (!message.CR3g3L6jhu2())
            {
                Log.Warn($"[DnsRedirector] Received a non-query DNS message: {FormatMessage(message)}, {FormatEndpointPair(local, remote, true, false)}");
                return false;
            }

            IPEndPoint targetAddress;
            InjectionCallback injectionCallback;
            lock (syncRoot)
            {
                if (!enabled)
                {
                    return false;
                }

                // Queries already addressed to the target server are not redirected to it again.
                if (remote.Equals(targetServer))
                {
                    Log.Info($"[DnsRedirector] id={id} Skipped: {FormatEndpointPair(local, remote, true, false)} {FormatMessage(message)}");
                    return false;
                }

                // Target and callback are copied under the lock so the forward uses a consistent
                // pair even if Disable clears targetServer afterwards.
                targetAddress = targetServer;
                injectionCallback = callback;
            }

            Log.Info($"[DnsRedirector] id={id} Processing: {FormatEndpointPair(local, remote, true, false)} {FormatMessage(message)}");

            // Cache lookup (outside lock - ConcurrentDictionary is thread-safe)
            var cacheKey = GetCacheKey(message);
            // TryRemove makes each cached reply single-use, and an expired entry is removed here
            // and the query forwarded. Example: a reply stored at t=0 serves a query at t=4 s; a
            // second query at t=5 s finds nothing and is forwarded.
            if (cacheKey != null
                && responseCache.TryRemove(cacheKey, out var cached)
                && (DateTime.UtcNow - cached.cachedAt).TotalSeconds < CacheTtlSeconds)
            {
                // Serve cached response locally with updated transaction ID
                _ = InjectCachedResponseAsync(id, remote, options, cached.responseBytes, cacheKey, message, injectionCallback);
                return true;
            }

            // The task is discarded; ForwardQueryAsync catches its own exceptions.
            _ = ForwardQueryAsync(id, local, remote, payload, options, targetAddress, injectionCallback, message);
            return true;
        }

        /// <summary>
        /// Uses the same endpoint and enabled checks as TryRedirectQuery but neither parses the
        /// payload nor consults the cache. It can therefore return true for payloads that
        /// TryRedirectQuery would refuse.
        /// </summary>
        public bool ShouldRedirect(ulong id, IPEndPoint local, IPEndPoint remote, byte[] payload, byte[] options)
        {
            if (local == null || remote == null)
            {
                Log.Trace("[DnsRedirector] Remote or local parameters are null");
                return false;
            }
            if (remote.Port != 53)
            {
                return false;
            }

            lock (syncRoot)
            {
                if (!enabled)
                {
                    return false;
                }

                return !remote.Equals(targetServer);
            }
        }

        /// <summary>
        /// Sends a stored reply whose first two bytes are replaced by the new query's uNLg3xoPAX4
        /// value.
        /// </summary>
        private async Task InjectCachedResponseAsync(
            ulong id,
            IPEndPoint remote,
            byte[] options,
            byte[] cachedResponseBytes,
            string cacheKey,
            DnsMessage dnsMessage,
            InjectionCallback injectionCallback)
        {
            // Yield so this runs off the caller's thread
            await Task.Yield();
            // Exceptions from the rewrite or the callback are logged here because the task is
            // never awaited.
            try
            {
                // Rewrite transaction ID to match the new request
                var responseBytes = WithTransactionId(cachedResponseBytes, dnsMessage.uNLg3xoPAX4());

                var result = injectionCallback?.Invoke(id, remote, responseBytes, options) ?? FilterVerdict.Failed;
                if (result == FilterVerdict.Injected)
                {
                    Log.Info($"[DnsRedirector] id={id} Served cached response for {cacheKey}. {FormatMessage(dnsMessage)}");
                }
                else
                {
                    Log.Warn($"[DnsRedirector] id={id} Failed to inject cached response for {cacheKey}. {FormatMessage(dnsMessage)}");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[DnsRedirector] id={id} Exception while injecting cached response for {cacheKey}. {FormatMessage(dnsMessage)}");
            }
        }

        /// <summary>
        /// Removes expired entries from the DNS cache. Called when cache reaches MaxCacheEntries.
        /// Caller must hold syncRoot lock.
        /// </summary>
        private void RemoveExpiredEntries()
        {
            // One timestamp, so every entry is judged against the same instant.
            var now = DateTime.UtcNow;
            // Keys are collected first and removed afterwards instead of removing while
            // enumerating.
            var keysToRemove = new List<string>();

            foreach (var kvp in responseCache)
            {
                if ((now - kvp.Value.cachedAt).TotalSeconds >= CacheTtlSeconds)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                responseCache.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Joins three values of the first question with underscores. The x09gE1sNqlJ value has
        /// trailing dots stripped and is lowercased, so a name printing as "Example.COM."
        /// contributes "example.com". HLfgEaNDoyf and vBBgEv88FQ7 follow as they print. Returns
        /// null when the question list is null or empty.
        /// </summary>
        private static string GetCacheKey(DnsMessage message)
        {
            var question = message.Gmag3FUmPeK()?.FirstOrDefault();
            if (question == null)
            {
                return null;
            }

            return $"{question.x09gE1sNqlJ().ToString().TrimEnd('.').ToLowerInvariant()}_{question.HLfgEaNDoyf()}_{question.vBBgEv88FQ7()}";
        }

        /// <summary>
        /// Rewrites the transaction ID (first two bytes of DNS message) to match the new request.
        /// </summary>
        private static byte[] WithTransactionId(byte[] response, ushort transactionId)
        {
            // Copies first so the cached array itself stays unchanged. Example: 0xABCD puts 0xAB
            // at index 0 and 0xCD at index 1.
            var result = new byte[response.Length];
            System.Buffer.BlockCopy(response, 0, result, 0, response.Length);
            result[0] = (byte)(transactionId >> 8);   // high byte
            result[1] = (byte)(transactionId & 0xFF);  // low byte
            return result;
        }

        /// <summary>
        /// Reads under the lock so callers see the latest value set by Enable or Disable.
        /// </summary>
        public bool IsEnabled()
        {
            lock (syncRoot)
            {
                return enabled;
            }
        }
    }
}
