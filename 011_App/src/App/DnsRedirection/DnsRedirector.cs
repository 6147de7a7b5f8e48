/*
 * Intercepts outgoing DNS queries and, while enabled, resends them over UDP to a chosen server,
 * handing the verified reply to an injection callback. Enable and Disable switch the target under
 * a lock, and TryRedirect reads it under the same lock, so a packet sees either the current target
 * or a disabled state. TryRedirect decides synchronously whether to take the packet and returns as
 * soon as the forward is queued; sending, waiting and checking the reply run later on the thread
 * pool. Replies that time out, come from another endpoint, fail to parse or carry another
 * transaction ID are logged and dropped.
 */
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using NLog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using App.Formatting;
using App.Tunnel;

namespace App.DnsRedirection
{
    public class DnsRedirector
    {
        private static readonly Logger Log;
        private static readonly int DnsPort;
        private static readonly TimeSpan ReplyTimeout;

        /// <summary>
        /// Guards _isEnabled and _targetServer together; every read or write of them takes this
        /// lock.
        /// </summary>
        private readonly object _syncRoot;
        private readonly DnsInjectionCallback _injectionCallback;

        private bool _isEnabled;
        private IPEndPoint _targetServer;

        /// <summary>
        /// Logs and throws ArgumentNullException when no callback is given, so a constructed
        /// instance always has one.
        /// </summary>
        public DnsRedirector(DnsInjectionCallback injectionCallback)
        {
            _syncRoot = new object();

            if (injectionCallback == null)
            {
                Log.Error("injectionCallback parameter is absent");
                throw new ArgumentNullException(nameof(injectionCallback));
            }
            _injectionCallback = injectionCallback;
        }

        /// <summary>
        /// Returns false without changing the target when already enabled, so a second Enable
        /// cannot retarget; Disable must come first. Callers hold _syncRoot.
        /// </summary>
        private bool EnableCore(IPEndPoint targetServer)
        {
            if (_isEnabled)
            {
                return false;
            }

            _targetServer = targetServer;
            _isEnabled = true;
            Log.Info("[DnsRedirector] ------------------------------ Enabled ------------------------------");

            return true;
        }

        /// <summary>
        /// Returns false when already disabled, so repeated Disable calls have no effect beyond
        /// that result.
        /// </summary>
        private bool DisableCore()
        {
            if (!_isEnabled)
            {
                return false;
            }

            _isEnabled = false;
            _targetServer = null;
            Log.Info("[DnsRedirector] ------------------------------ Disabled ------------------------------");

            return true;
        }

        public bool Enable(IPEndPoint targetServer)
        {
            lock (_syncRoot)
            {
                return EnableCore(targetServer);
            }
        }

        public bool Disable()
        {
            lock (_syncRoot)
            {
                return DisableCore();
            }
        }

        /// <summary>
        /// Returns true only when the packet is taken for forwarding; false means the caller keeps
        /// handling it as usual. A reply, if one arrives, reaches the callback later with the same
        /// packetId and options.
        /// </summary>
        public bool TryRedirect(ulong packetId, IPEndPoint local, IPEndPoint remoteEndPoint, byte[] packet, byte[] packetOptions)
        {
            var payload = packet;
            var id = packetId;
            var remote = remoteEndPoint;
            var options = packetOptions;

            if (local == null || remote == null)
            {
                Log.Debug("[DnsRedirector] Remote or local parameters are null");
                return false;
            }

            // Remote is not a DNS server
            if (remote.Port != DnsPort)
            {
                return false;
            }

            DnsMessage dnsMessage = null;
            try
            {
                // An unparsable payload returns false, leaving the packet untouched.
                dnsMessage = DnsMessage.Parse(payload);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, $"[DnsRedirector] Failed to parse DnsMessage: {payload}; {LogFormatter.DescribeConnection(local, remote, true, false)}");

                return false;
            }

            // Responses and other non-query messages are never forwarded.
            if (!dnsMessage.IsQuery)
            {
                Log.Warn($"[DnsRedirector] Received a non-query DNS message: {LogFormatter.Describe(dnsMessage)}, {LogFormatter.DescribeConnection(local, remote, true, false)}");

                return false;
            }

            IPEndPoint targetServerAddress;
            DnsInjectionCallback injectionCallback;
            // Target and callback are copied out under the lock, so the background task keeps
            // using them even if Disable runs meanwhile.
            lock (_syncRoot)
            {
                if (!_isEnabled)
                {
                    return false;
                }

                // A query already addressed to the target server is left alone rather than sent
                // there a second time.
                if (remote.Equals(_targetServer))
                {
                    Log.Info($"[DnsRedirector] Skipped: {LogFormatter.DescribeConnection(local, remote, true, false)} {LogFormatter.Describe(dnsMessage)}");
                    return false;
                }

                targetServerAddress = _targetServer;
                injectionCallback = _injectionCallback;
            }

            Log.Info($"[DnsRedirector] Processing: {LogFormatter.DescribeConnection(local, remote, true, false)} {LogFormatter.Describe(dnsMessage)}");

            Task.Run(async () =>
            {
                // A fresh IPv4 socket per query, disposed when the task ends, so replies to
                // different queries do not share a socket.
                using var udpClient = new UdpClient(AddressFamily.InterNetwork);
                // A short send counts as failure; nothing is retried.
                if (payload.Length != await udpClient.SendAsync(payload, payload.Length, targetServerAddress))
                {
                    Log.Error($"[DnsRedirector] Failed to send DNS request to {targetServerAddress}");
                    return;
                }

                var receiveTask = udpClient.ReceiveAsync();
                // Whichever task finishes first wins; after ReplyTimeout, 10 seconds, without a
                // reply the task logs and ends.
                if (await Task.WhenAny(receiveTask, Task.Delay(ReplyTimeout)) != receiveTask)
                {
                    Log.Warn($"[DnsRedirector] No reply from {targetServerAddress}. Original dns message: {LogFormatter.Describe(dnsMessage)}");
                    return;
                }

                var result = await receiveTask;
                // A datagram from any endpoint other than the target is dropped rather than
                // injected.
                if (!result.RemoteEndPoint.Equals(targetServerAddress))
                {
                    Log.Warn($"[DnsRedirector] Received unexpected result. " +
                        $"Expected: {LogFormatter.ToDisplayString(targetServerAddress, false, "<null>")}, " +
                        $"Received from: {LogFormatter.ToDisplayString(result.RemoteEndPoint, false, "<null>")}. " +
                        $"Original dns message: {LogFormatter.Describe(dnsMessage)}");

                    return;
                }

                DnsMessage replyDnsMessage = null;
                try
                {
                    replyDnsMessage = DnsMessage.Parse(result.Buffer);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, $"[DnsRedirector] Reply parsing failed. " +
                        $"bufferSize={result.Buffer?.Length}, " +
                        $"Original DnsMessage: {LogFormatter.Describe(dnsMessage)}");
                    replyDnsMessage = null;
                    return;
                }

                // The reply must echo the query's transaction ID, e.g. a query with ID 4660
                // accepts only a reply with ID 4660.
                if (replyDnsMessage.TransactionID != dnsMessage.TransactionID)
                {
                    Log.Warn($"[DnsRedirector] Received a reply with mismatched transaction id. " +
                        $"Expected: {dnsMessage.TransactionID}, Received: {replyDnsMessage.TransactionID}" +
                        $"Original DnsMessage: {LogFormatter.Describe(dnsMessage)}, Reply DnsMessage: {LogFormatter.Describe(replyDnsMessage)}");
                    return;
                }

                Log.Info($"[DnsRedirector] Received response." +
                    $"Original DnsMessage: {LogFormatter.Describe(dnsMessage)}, Reply DnsMessage: {LogFormatter.Describe(replyDnsMessage)}");

                // The raw reply bytes are passed, not the parsed message, paired with the original
                // remote endpoint rather than the target.
                injectionCallback?.Invoke(id, remote, result.Buffer, options);
            });

            // True means the forward was queued, not that a reply will arrive.
            return true;
        }

        #region Properties

        public bool IsEnabled
        {
            get
            {
                lock (_syncRoot)
                {
                    return _isEnabled;
                }
            }
        }

        #endregion

        /// <summary>
        /// Fixes the DNS port at 53 and the reply timeout at 10 000 ms for all instances.
        /// </summary>
        static DnsRedirector()
        {
            Log = NLog.LogManager.GetLogger("dns.redirection");
            DnsPort = 53;
            ReplyTimeout = TimeSpan.FromMilliseconds(10000);
        }
    }
}
