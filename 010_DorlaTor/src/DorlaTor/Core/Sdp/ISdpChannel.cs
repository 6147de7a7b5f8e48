using DorlaTor.Core.Sdp.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The agent's channel to the SDP: its state, the messages it receives and the TLS session it
    /// sends on.
    /// </summary>
    public interface ISdpChannel<TState>
    {
        TState State { get; }

        /// <summary>
        /// Gives a new subscriber the current state at once, then every later one.
        /// </summary>
        IObservable<TState> CurrentAndFutureStates { get; }

        event EventHandler<(TState from, TState to)> Transitioned;

        event EventHandler<Message> MessageReceived;

        /// <summary>
        /// The TLS session died while the channel was open and the channel opens again: when it
        /// died and why.
        /// </summary>
        event Action<(DateTime, Exception)> Reopened;

        event Action<Exception> ExceptionOnOpening;

        /// <summary>
        /// A new TLS session was created; carries its id.
        /// </summary>
        event Action<string> OnCreateTlsSession;

        /// <summary>
        /// The SDP host was resolved; carries its IP address.
        /// </summary>
        event Action<string> OnTlsSessionHostResolved;

        SdpTlsSession Session { get; }

        ChannelConnection Connection { get; }

        /// <summary>
        /// The configured SDP address (host[:port]).
        /// </summary>
        string SdpAddress { get; }

        SdpConnectFailure LastConnectFailure { get; }

        Task<bool> WhenOpened(CancellationToken cancellationToken = default);

        Task<bool> WhenOpenedAndCanSend(CancellationToken cancellationToken = default);

        Task CloseForEnvSwitchAsync(CancellationToken cancellationToken);

        Task<bool> ReopenAfterEnvSwitchAsync(CancellationToken cancellationToken);
    }
}
