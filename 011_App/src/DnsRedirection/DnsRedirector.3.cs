/*
 * Intercepts UDP DNS queries sent to port 53 and, while enabled, forwards them unchanged to a
 * configured target server from a new socket. A reply that passes the checks is handed back
 * through the injection callback. Enable and Disable switch the shared state under _syncRoot.
 * TryRedirect checks and parses the packet, copies the target and callback under the lock, and
 * starts SendAndReceiveDnsRequest without awaiting it, so the caller returns at once.
 * ShouldRedirect applies the same endpoint checks without parsing or sending anything.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DorlaTor.Core;

namespace DnsRedirection
{
    public class DnsRedirector
    {
        /// <summary>
        /// Only packets whose remote port equals this value are treated as DNS; traffic to any
        /// other port is never redirected.
        /// </summary>
        private const int DnsPort = 53;

        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("dns.redirection");

        /// <summary>
        /// Guards _isEnabled and _targetServerAddress: every read and write of them in this class
        /// happens inside a lock on this object.
        /// </summary>
        private readonly object _syncRoot;
        private readonly DnsInjectionCallback _injectionCallback;
        private bool _isEnabled;
        private IPEndPoint _targetServerAddress;

        /// <summary>
        /// Throws ArgumentNullException when the callback is null, so _injectionCallback is never
        /// null once the object is built.
        /// </summary>
        public DnsRedirector(DnsInjectionCallback injectionCallback)
        {
            _syncRoot = new object();
            if (injectionCallback == null)
            {
                _logger.Error("injectionCallback parameter is absent");
                throw new ArgumentNullException("injectionCallback");
            }
            _injectionCallback = injectionCallback;
        }

        /// <summary>
        /// Returns false and keeps the current target when already enabled; to switch servers, call
        /// Disable first and then Enable.
        /// </summary>
        public bool Enable(IPEndPoint targetServerAddress)
        {
            lock (_syncRoot)
            {
                return InternalEnable(targetServerAddress);
            }
        }

        /// <summary>
        /// Returns false when already disabled; otherwise it clears the target, so later
        /// TryRedirect calls forward nothing.
        /// </summary>
        public bool Disable()
        {
            lock (_syncRoot)
            {
                return InternalDisable();
            }
        }

        private bool InternalEnable(IPEndPoint targetServerAddress)
        {
            if (_isEnabled)
                return false;

            _targetServerAddress = targetServerAddress;
            _isEnabled = true;
            _logger.Info($"[DnsRedirector] ------------------------------ Enabled ------------------------------");
            return true;
        }

        private bool InternalDisable()
        {
            if (!_isEnabled)
                return false;

            _isEnabled = false;
            _targetServerAddress = null;
            _logger.Info($"[DnsRedirector] ------------------------------ Disabled ------------------------------");
            return true;
        }

        /// <summary>
        /// Returns null instead of throwing when the bytes are not a valid DNS message; the
        /// endpoints are used only in the log entry.
        /// </summary>
        private DnsMessage ParseDnsMessage(IPEndPoint local, IPEndPoint remote, byte[] payload)
        {
            try
            {
                return DnsMessage.Parse(payload);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"[DnsRedirector] Failed to parse DnsMessage: {payload}; {DnsLogFormatter.GetEndpointsLog(local, remote, true, false)}");
                return null;
            }
        }

        /// <summary>
        /// Sends the query bytes to the target, waits for one reply, and checks its sender and
        /// transaction id before injecting it. Every failure is logged and swallowed, so the
        /// discarded task from TryRedirect never faults.
        /// </summary>
        private async Task SendAndReceiveDnsRequest(
            ulong id,
            IPEndPoint local,
            IPEndPoint remote,
            byte[] payload,
            byte[] options,
            IPEndPoint targetServerAddress,
            DnsInjectionCallback injectionCallback,
            DnsMessage dnsMessage)
        {
            // The 10000 ms budget starts when the token source is created, before the send, but
            // only the receive observes the token.
            const int operationTimeoutMs = 10000;
            using CancellationTokenSource cts = new CancellationTokenSource(operationTimeoutMs);

            try
            {
                // Each request gets its own IPv4 socket and local port, so concurrent requests
                // never read each other's datagrams.
                using(UdpClient udp = new UdpClient(AddressFamily.InterNetwork))
                {
                    // Отправка запроса на целевой DNS сервер
                    var sendResult = await udp.SendAsync(payload, payload.Length, targetServerAddress)
                        .ConfigureAwait(false);
                        
                    // If fewer bytes were sent than the payload holds, the request is dropped and
                    // nothing is injected.
                    if (sendResult != payload.Length)
                    {
                        _logger.Error($"[DnsRedirector] id={id} Failed to send DNS request to {targetServerAddress}");
                        return;
                    }

                    // Получение ответа с таймаутом
                    UdpReceiveResult receiveResult;
                    try
                    {
                        // Only the first datagram is read; if it fails a check below, no second
                        // datagram is awaited.
                        receiveResult = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.Warn($"[DnsRedirector] id={id} timed out after {operationTimeoutMs} msec, waiting for dns request {DnsLogFormatter.FormatDnsMessage(dnsMessage)}");
                        return;
                    }

                    // Проверка, что ответ пришел от правильного отправителя
                    if (!receiveResult.RemoteEndPoint.Equals(targetServerAddress))
                    {
                        _logger.Warn($"[DnsRedirector] id={id} Received unexpected result. " + 
                                $"Expected: {DnsLogFormatter.FormatEndpoint(targetServerAddress, false, "<null>")}, " + 
                                $"Received from: {DnsLogFormatter.FormatEndpoint(receiveResult.RemoteEndPoint, false, "<null>")}. " +
                                $"Original dns message: {DnsLogFormatter.FormatDnsMessage(dnsMessage)}");
                        return;
                    }

                    // Разбор dns ответа
                    var parsedReplyMessage = ParseDnsMessage(local, remote, receiveResult.Buffer);
                    // A reply that cannot be parsed is dropped; ParseDnsMessage has already logged
                    // it together with the query's endpoints.
                    if (parsedReplyMessage == null)
                    {
                        _logger.Warn($"[DnsRedirector] id={id} Failed to parse DNS reply.");
                        return;
                    }

                    // Проверка на соответствие TransactionID
                    if (parsedReplyMessage.TransactionID != dnsMessage.TransactionID)
                    {
                        _logger.Warn($"[DnsRedirector] id={id} Received a reply with mismatched transaction id. " +
                                $"Expected: {dnsMessage.TransactionID}, " + 
                                $"Received: {parsedReplyMessage.TransactionID} " + 
                                $"Original DnsMessage: {DnsLogFormatter.FormatDnsMessage(dnsMessage)}, Reply DnsMessage: {DnsLogFormatter.FormatDnsMessage(parsedReplyMessage)}");
                        return;
                    }

                    // At this point the reply came from the target and carries the query's
                    // transaction id. Its raw bytes, not a re-serialized message, go to the
                    // callback with the query's original remote endpoint and options rather than
                    // the target's address.
                    _logger.Info($"[DnsRedirector] id={id} Received response. " + 
                            $"Original DnsMessage: {DnsLogFormatter.FormatDnsMessage(dnsMessage)}, Reply DnsMessage: {DnsLogFormatter.FormatDnsMessage(parsedReplyMessage)}");

                    // Отправка dns ответа на инжект в приложение
                    injectionCallback?.Invoke(id, remote, receiveResult.Buffer, options);
                 }
            }
            catch (OperationCanceledException)
            {
                _logger.Warn($"[DnsRedirector] id={id} Operation was canceled for dns request {DnsLogFormatter.FormatDnsMessage(dnsMessage)}");
            }
            catch (SocketException ex)
            {
                _logger.Error($"[DnsRedirector] id={id} Socket error processing DNS request: {ex.Message} (Error code: {ex.SocketErrorCode})");
            }
            catch (ObjectDisposedException ex)
            {
                _logger.Error($"[DnsRedirector] id={id} Object disposed error processing DNS request: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.Error($"[DnsRedirector] id={id} Exception processing DNS request: {ex.Message}, Stack trace: {ex.StackTrace}");
            }
        }

        public bool TryRedirect(
            ulong id,
            IPEndPoint local,
            IPEndPoint remote,
            byte[] payload,
            byte[] options)
        {
            if (local == null || remote == null)
            {
                _logger.Debug($"[DnsRedirector] Remote or local parameters are null");
                return false;
            }

            // The port is checked first, so non-DNS traffic is rejected before any parsing.
            if (remote.Port != DnsPort)
                return false;

            var dnsMessage = ParseDnsMessage(local, remote, payload);
            if (dnsMessage == null)
                return false;

            // Responses and other non-query messages are never forwarded.
            if (!dnsMessage.IsQuery)
            {
                _logger.Warn("[DnsRedirector] Received a non-query DNS message: " + DnsLogFormatter.FormatDnsMessage(dnsMessage) + ", " + DnsLogFormatter.GetEndpointsLog(local, remote, true, false));
                return false;
            }

            // The target and callback are copied under the lock, so the background task keeps its
            // own values even if Disable runs in the meantime.
            IPEndPoint targetServerAddress = null;
            DnsInjectionCallback injectionCallback = null;

            lock (_syncRoot)
            {
                if (!_isEnabled)
                    return false;

                // IPEndPoint.Equals compares both address and port, so a query is skipped only
                // when it goes to the target's exact address and port.
                if (remote.Equals(_targetServerAddress))
                {
                    _logger.Info($"[DnsRedirector] id={id} Skipped: {DnsLogFormatter.GetEndpointsLog(local, remote, true, false)} {DnsLogFormatter.FormatDnsMessage(dnsMessage)}");
                    return false;
                }

                targetServerAddress = _targetServerAddress;
                injectionCallback = _injectionCallback;
            }

            _logger.Info($"[DnsRedirector] id={id} Processing: {DnsLogFormatter.GetEndpointsLog(local, remote, true, false)} {DnsLogFormatter.FormatDnsMessage(dnsMessage)}");
            // The task is discarded rather than awaited; SendAndReceiveDnsRequest catches every
            // exception itself.
            _ = SendAndReceiveDnsRequest(
                id,
                local,
                remote,
                payload,
                options,
                targetServerAddress,
                injectionCallback,
                dnsMessage);

            return true;
        }

        /// <summary>
        /// Runs the same null, port, enabled and target checks as TryRedirect, but does not parse
        /// the payload. It can therefore return true for data that TryRedirect would reject as
        /// unparsable or as a non-query.
        /// </summary>
        public bool ShouldRedirect(
            ulong id,
            IPEndPoint local,
            IPEndPoint remote,
            byte[] payload,
            byte[] options)
        {
            if (local == null || remote == null)
            {
                _logger.Debug($"[DnsRedirector] Remote or local parameters are null");
                return false;
            }

            if (remote.Port != DnsPort)
                return false;

            lock (_syncRoot)
            {
                if (!_isEnabled ||
                    (remote.Equals(_targetServerAddress)))
                    return false;
            }

            return true;
        }

        public bool IsEnabled()
        {
            lock (_syncRoot)
            {
                return _isEnabled;
            }
        }
    }
}
