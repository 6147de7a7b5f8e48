using NLog;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// One TLS connection to the SDP. Sends are serialized; <see cref="Receive"/> is meant for a
    /// single reader.
    /// </summary>
    public sealed class SdpTlsSession : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private int _disposed;

        public SdpTlsSession(string hostAddress, TcpClient client, Stream stream)
        {
            Id = Guid.NewGuid().ToString("N");
            HostAddress = hostAddress;
            _client = client;
            _stream = stream;
        }

        public string Id { get; }

        /// <summary>
        /// The SDP host's IP address.
        /// </summary>
        public string HostAddress { get; }

        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        internal Socket Socket => _client.Client;

        public async Task SendAsync(Message message, CancellationToken cancellationToken = default)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(SdpTlsSession));
            }

            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await Task.Run(() => message.WriteTo(_stream), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// The next message, or null when the SDP closed the connection.
        /// </summary>
        internal Message Receive()
        {
            return Message.ReadFrom(_stream);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                _stream.Dispose();
                _client.Dispose();
            }
            catch (Exception e)
            {
                Log.Debug(e, "Closing the SDP TLS session failed");
            }
        }
    }
}
