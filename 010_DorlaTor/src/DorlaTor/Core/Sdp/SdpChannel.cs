using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.StateMachine;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The agent's channel to the SDP (v1). Opening resolves the SDP host, connects a TLS session,
    /// presents the session's TCP token and waits for the SDP's channel update; from then on every
    /// message the SDP sends is raised through <see cref="MessageReceived"/>. A session that dies
    /// while open is replaced (<see cref="Reopened"/>), and a failed open is retried with a growing
    /// delay until the channel is closed. The channel reports itself to the connection decision as
    /// the "sdp" provider: not ready while opening, ready once settled.
    /// </summary>
    public class SdpChannel : StateMachineBase<SdpChannelState, SdpChannelTrigger>, ISdpChannel<SdpChannelState>
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The codes by which the SDP answers a channel open.
        /// </summary>
        public static readonly SdpCode[] ChannelOpenCodes = { SdpCode.Event_Channel_OnUpdate, SdpCode.Event_ChannelError_OnUpdate };

        private const string SdpAddressSetting = "Sdp.Address";
        private const int DefaultPort = 443;
        private const string DecisionProvider = "sdp";
        private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan WaitForCloseTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(60);

        private readonly IEventReportingSvc _eventReportingSvc;
        private readonly IConnectionDecisionEvaluator _connectionDecisionEvaluator;
        private readonly Func<string, bool> _isChinaEnvironment;
        private readonly object _sessionLock = new object();

        private IDeviceContext _deviceContext;
        private string _tenantId;
        private Session _openSession;
        private SdpTlsSession _session;
        private CancellationTokenSource _openCancellation;
        private volatile bool _closeRequested;
        private volatile bool _socketFailuresIgnored;
        private int _keepAliveProbes;
        private int _keepAliveTimeout;
        private int _failedOpens;

        public SdpChannel(IEventReportingSvc eventReportingSvc, IConnectionDecisionEvaluator connectionDecisionEvaluator, Func<string, bool> isChinaEnvironment)
            : base(SdpChannelState.Closed)
        {
            _eventReportingSvc = eventReportingSvc;
            _connectionDecisionEvaluator = connectionDecisionEvaluator;
            _isChinaEnvironment = isChinaEnvironment;

            Permit(SdpChannelState.Closed, SdpChannelTrigger.Open, SdpChannelState.Opening);
            Permit(SdpChannelState.Error, SdpChannelTrigger.Open, SdpChannelState.Opening);
            Permit(SdpChannelState.Opening, SdpChannelTrigger.Opened, SdpChannelState.Open);
            Permit(SdpChannelState.Opening, SdpChannelTrigger.Failed, SdpChannelState.Error);
            Permit(SdpChannelState.Opening, SdpChannelTrigger.Close, SdpChannelState.Closing);
            Permit(SdpChannelState.Open, SdpChannelTrigger.Failed, SdpChannelState.Error);
            Permit(SdpChannelState.Open, SdpChannelTrigger.Close, SdpChannelState.Closing);
            Permit(SdpChannelState.Error, SdpChannelTrigger.Close, SdpChannelState.Closing);
            Permit(SdpChannelState.Closing, SdpChannelTrigger.Closed, SdpChannelState.Closed);

            Transitioned += (sender, transition) =>
            {
                Log.Info($"SDP channel {transition.from} -> {transition.to}");
                _connectionDecisionEvaluator?.UpdateProviderState(DecisionProvider,
                    transition.to == SdpChannelState.Opening || transition.to == SdpChannelState.Closing
                        ? ProviderReadiness.NotReady
                        : ProviderReadiness.Ready);
            };
        }

        public event EventHandler<Message> MessageReceived;
        public event Action<(DateTime, Exception)> Reopened;
        public event Action<Exception> ExceptionOnOpening;
        public event Action<string> OnCreateTlsSession;
        public event Action<string> OnTlsSessionHostResolved;

        public SdpTlsSession Session => _session;

        public ChannelConnection Connection { get; private set; }

        public string SdpAddress => ConfigurationManager.AppSettings[SdpAddressSetting];

        public SdpConnectFailure LastConnectFailure { get; private set; }

        /// <summary>
        /// Sets the device whose session token opens the channel.
        /// </summary>
        public void Configure(IDeviceContext deviceContext, string tenantId)
        {
            _deviceContext = deviceContext;
            _tenantId = tenantId;
        }

        /// <summary>
        /// Starts opening the channel, with the given session instead of the device's when one is
        /// passed. Returns at once; <see cref="WhenOpened"/> tells the outcome. Does nothing unless
        /// the channel is closed or failed.
        /// </summary>
        public Task TriggerOpen(Session session = null)
        {
            _closeRequested = false;
            _socketFailuresIgnored = false;
            _openSession = session;
            if (!Fire(SdpChannelTrigger.Open))
            {
                Log.Debug($"TriggerOpen ignored in state {State}");
                return Task.CompletedTask;
            }

            StartOpening();
            return Task.CompletedTask;
        }

        public void TriggerClose()
        {
            _closeRequested = true;
            _openCancellation?.Cancel();
            if (!Fire(SdpChannelTrigger.Close))
            {
                return;
            }

            var session = DetachSession();
            if (session != null)
            {
                try
                {
                    session.SendAsync(Message.FromContent(SdpCode.ChannelCloseRequest, new { }))
                        .Wait(TimeSpan.FromSeconds(2));
                }
                catch (Exception e)
                {
                    Log.Debug(e, "Sending the channel close request failed");
                }

                session.Dispose();
            }

            Fire(SdpChannelTrigger.Closed);
        }

        /// <summary>
        /// Closes the channel once a running open has settled.
        /// </summary>
        public void TriggerWaitClose()
        {
            if (State != SdpChannelState.Opening)
            {
                TriggerClose();
                return;
            }

            _ = Task.Run(async () =>
            {
                await WhenOpenedOrError().ConfigureAwait(false);
                TriggerClose();
            });
        }

        /// <summary>
        /// Drops the TLS session without telling the SDP (its connection is already gone, e.g.
        /// after sleep) and closes the channel.
        /// </summary>
        public void TriggerDispose()
        {
            _closeRequested = true;
            _openCancellation?.Cancel();
            DetachSession()?.Dispose();
            if (Fire(SdpChannelTrigger.Close))
            {
                Fire(SdpChannelTrigger.Closed);
            }
        }

        /// <summary>
        /// From now until the next open, a failing socket closes the channel quietly instead of
        /// reopening it (the system is going to sleep).
        /// </summary>
        public void UnsibscribeSocketException()
        {
            _socketFailuresIgnored = true;
        }

        public void WaitForClose()
        {
            SpinWait.SpinUntil(IsSettledClosed, WaitForCloseTimeout);
        }

        /// <summary>
        /// Waits until the channel is neither open nor busy opening or closing.
        /// </summary>
        public void WaitForCloseIndefinitely(CancellationToken cancellationToken = default)
        {
            while (!IsSettledClosed())
            {
                cancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(50);
            }
        }

        private bool IsSettledClosed()
        {
            return State == SdpChannelState.Closed || State == SdpChannelState.Error;
        }

        /// <summary>
        /// True once the channel is open; false when it closes while waited on, or the wait is
        /// cancelled. A channel that is closed when the wait begins is waited on until it opens
        /// (the connect flow waits here and retries on false).
        /// </summary>
        public Task<bool> WhenOpened(CancellationToken cancellationToken = default)
        {
            var notYetOpening = State == SdpChannelState.Closed;
            return WaitForState(state =>
            {
                if (state == SdpChannelState.Open)
                {
                    return true;
                }

                notYetOpening &= state == SdpChannelState.Closed;
                return state == SdpChannelState.Closed && !notYetOpening ? false : null;
            }, cancellationToken);
        }

        public async Task WhenOpenedOrError(CancellationToken cancellationToken = default)
        {
            await WaitForState(state => state == SdpChannelState.Open || state == SdpChannelState.Error || state == SdpChannelState.Closed
                ? true
                : null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// True once the channel is open with a live session to send on.
        /// </summary>
        public async Task<bool> WhenOpenedAndCanSend(CancellationToken cancellationToken = default)
        {
            return await WhenOpened(cancellationToken).ConfigureAwait(false)
                   && _session != null && !_session.IsDisposed;
        }

        public async Task CloseForEnvSwitchAsync(CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                TriggerClose();
                WaitForCloseIndefinitely(cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// True when the channel came back open; false when it ended closed or in error.
        /// </summary>
        public async Task<bool> ReopenAfterEnvSwitchAsync(CancellationToken cancellationToken)
        {
            await Task.Run(() => WaitForCloseIndefinitely(cancellationToken), cancellationToken).ConfigureAwait(false);
            await TriggerOpen().ConfigureAwait(false);
            await WhenOpenedOrError(cancellationToken).ConfigureAwait(false);
            return State == SdpChannelState.Open;
        }

        /// <summary>
        /// TCP keep-alive for the channel's socket: probes before the connection counts as dead,
        /// and seconds of silence before probing. Zero keeps the system's value.
        /// </summary>
        public void SetKeepAliveSettings(int probes, int timeout)
        {
            _keepAliveProbes = probes;
            _keepAliveTimeout = timeout;
            var session = _session;
            if (session != null)
            {
                ApplyKeepAlive(session.Socket);
            }
        }

        public void ReportSdpConnectFailed(SdpError error)
        {
            LastConnectFailure = new SdpConnectFailure(error, _session?.HostAddress);
        }

        public void ReportYarkonEvent(ReportingEvent reportingEvent)
        {
            try
            {
                _eventReportingSvc?.ReportYarkonEvent(reportingEvent)?.ContinueWith(
                    t => Log.Warn(t.Exception, "Reporting an SDP event failed"),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Reporting an SDP event failed");
            }
        }

        private async Task<bool> WaitForState(Func<SdpChannelState, bool?> outcome, CancellationToken cancellationToken)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<(SdpChannelState from, SdpChannelState to)> handler = (sender, transition) =>
            {
                var result = outcome(transition.to);
                if (result.HasValue)
                {
                    done.TrySetResult(result.Value);
                }
            };

            Transitioned += handler;
            try
            {
                var current = outcome(State);
                if (current.HasValue)
                {
                    return current.Value;
                }

                using (cancellationToken.Register(() => done.TrySetResult(false)))
                {
                    return await done.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                Transitioned -= handler;
            }
        }

        private void StartOpening()
        {
            var cancellation = new CancellationTokenSource();
            Interlocked.Exchange(ref _openCancellation, cancellation)?.Dispose();
            _ = Task.Run(() => OpenAsync(cancellation.Token));
        }

        private async Task OpenAsync(CancellationToken cancellationToken)
        {
            SdpTlsSession session = null;
            string hostAddress = null;
            try
            {
                var (host, port) = ParseAddress(SdpAddress);
                var addresses = await System.Net.Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
                var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
                hostAddress = address.ToString();
                OnTlsSessionHostResolved?.Invoke(hostAddress);

                var client = new TcpClient(address.AddressFamily);
                await client.ConnectAsync(address, port, cancellationToken).ConfigureAwait(false);
                ApplyKeepAlive(client.Client);
                var tls = new SslStream(client.GetStream(), false);
                try
                {
                    await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cancellationToken).ConfigureAwait(false);
                }
                catch (System.Security.Authentication.AuthenticationException e)
                {
                    client.Dispose();
                    throw new SdpChannelServerCertificateException($"The SDP server {host} was not accepted: {e.Message}", e);
                }

                session = new SdpTlsSession(hostAddress, client, tls);
                lock (_sessionLock)
                {
                    _session = session;
                }

                OnCreateTlsSession?.Invoke(session.Id);

                var token = (_openSession ?? _deviceContext?.SdpSession)?.TcpToken;
                await session.SendAsync(Message.FromContent(SdpCode.ChannelOpenRequest, new ChannelOpenRequest
                {
                    TcpToken = token,
                    TenantId = _tenantId ?? _deviceContext?.TenantId,
                    DeviceId = _deviceContext?.DeviceId,
                    China = _isChinaEnvironment?.Invoke(ConfigurationManager.CurrentEnvironment) ?? false,
                }), cancellationToken).ConfigureAwait(false);

                var answer = await Task.Run(session.Receive, cancellationToken)
                    .WaitAsync(OpenTimeout, cancellationToken).ConfigureAwait(false);
                if (answer == null)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }

                if (answer.Code == SdpCode.Event_ChannelError_OnUpdate)
                {
                    var error = answer.GetContent<ChannelError>();
                    OnMessage(answer);
                    throw new SdpChannelEventException(answer, $"The SDP refused the channel: {error?.Message}");
                }

                OnMessage(answer);
                if (Connection == null || (Connection.State != ChannelConnection.States.Open && Connection.State != ChannelConnection.States.Resumed))
                {
                    throw new SdpChannelEventException(answer, $"The SDP did not open the channel ({answer.Code}, {Connection})");
                }

                _failedOpens = 0;
                if (!Fire(SdpChannelTrigger.Opened))
                {
                    // Closed meanwhile.
                    DetachSession()?.Dispose();
                    return;
                }

                _ = Task.Run(() => ReadLoop(session));
            }
            catch (Exception e)
            {
                if (_closeRequested)
                {
                    DetachSession()?.Dispose();
                    return;
                }

                Log.Warn(e, "Opening the SDP channel failed");
                LastConnectFailure = new SdpConnectFailure(
                    e is TimeoutException ? SdpError.ConnectionTimeout : SdpError.connection_failed, hostAddress);
                DetachSession()?.Dispose();
                ExceptionOnOpening?.Invoke(e);
                if (Fire(SdpChannelTrigger.Failed))
                {
                    ScheduleRetry();
                }
            }
        }

        private void ReadLoop(SdpTlsSession session)
        {
            Exception failure = null;
            try
            {
                Message message;
                while ((message = session.Receive()) != null)
                {
                    OnMessage(message);
                }
            }
            catch (Exception e)
            {
                failure = e;
            }

            if (_closeRequested || session != _session)
            {
                return;
            }

            Log.Warn(failure, "The SDP TLS session ended");
            DetachSession()?.Dispose();
            if (!Fire(SdpChannelTrigger.Failed))
            {
                return;
            }

            if (_socketFailuresIgnored)
            {
                return;
            }

            Reopened?.Invoke((DateTime.UtcNow, failure ?? new SocketException((int)SocketError.ConnectionReset)));
            if (Fire(SdpChannelTrigger.Open))
            {
                StartOpening();
            }
        }

        private void OnMessage(Message message)
        {
            try
            {
                if (message.Code == SdpCode.Event_Channel_OnUpdate)
                {
                    Connection = message.GetContent<ChannelConnection>();
                }
            }
            catch (JsonException e)
            {
                Log.Warn(e, "Unreadable channel update");
            }

            try
            {
                MessageReceived?.Invoke(this, message);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Handling SDP message {message.Code} failed");
            }
        }

        private void ScheduleRetry()
        {
            var failures = Interlocked.Increment(ref _failedOpens);
            var delay = TimeSpan.FromSeconds(Math.Min(MaxRetryDelay.TotalSeconds, 5 * Math.Pow(2, Math.Min(failures - 1, 4))));
            _ = Task.Run(async () =>
            {
                await Task.Delay(delay).ConfigureAwait(false);
                if (!_closeRequested && !_socketFailuresIgnored && Fire(SdpChannelTrigger.Open))
                {
                    StartOpening();
                }
            });
        }

        private SdpTlsSession DetachSession()
        {
            lock (_sessionLock)
            {
                var session = _session;
                _session = null;
                return session;
            }
        }

        private void ApplyKeepAlive(Socket socket)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                if (_keepAliveProbes > 0)
                {
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, _keepAliveProbes);
                }

                if (_keepAliveTimeout > 0)
                {
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, _keepAliveTimeout);
                }
            }
            catch (Exception e)
            {
                Log.Debug(e, "Setting TCP keep-alive on the SDP socket failed");
            }
        }

        private static (string Host, int Port) ParseAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new InvalidOperationException($"No SDP address is configured ({SdpAddressSetting})");
            }

            var separator = address.LastIndexOf(':');
            if (separator > 0 && int.TryParse(address.Substring(separator + 1), out var port))
            {
                return (address.Substring(0, separator), port);
            }

            return (address, DefaultPort);
        }

        private class ChannelOpenRequest
        {
            [JsonProperty("tcpToken")]
            public string TcpToken { get; set; }

            [JsonProperty("tenantId")]
            public string TenantId { get; set; }

            [JsonProperty("deviceId")]
            public string DeviceId { get; set; }

            [JsonProperty("china")]
            public bool China { get; set; }
        }
    }
}
