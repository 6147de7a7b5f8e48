using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Security;
using NLog;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// Client end of a named pipe. Connects until the server is there, checks the server process
    /// with the verifier, matches answers to calls, hands callbacks to the call invokers built on
    /// it, and after a drop fails the pending calls with IpcDisconnectedException and connects
    /// again until disposed.
    /// </summary>
    public class IpcClient : IIpcClient, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

        private readonly string pipeName;

        private readonly bool appendClientProcessId;

        private readonly IProcessVerifier processVerifier;

        private readonly ConcurrentDictionary<int, TaskCompletionSource<IpcMessage>> pendingCalls =
            new ConcurrentDictionary<int, TaskCompletionSource<IpcMessage>>();

        private readonly CancellationTokenSource disposeCancellation = new CancellationTokenSource();

        private readonly object syncRoot = new object();

        private IpcConnection connection;

        private Task connectTask;

        private bool wasConnected;

        private bool disposed;

        private int lastMessageId;

        public event EventHandler OnConnected;

        public event EventHandler OnDisconnected;

        public event EventHandler OnReconnected;

        /// <summary>
        /// Callbacks (Notification messages) from the server, read by the call invokers.
        /// </summary>
        internal event EventHandler<IpcMessage> CallbackReceived;

        /// <param name="pipeName">Pipe name of the server.</param>
        /// <param name="appendClientProcessId">Whether each message carries this process's id
        /// (ClientPid).</param>
        /// <param name="processVerifier">Check of the server process; null accepts any.</param>
        public IpcClient(string pipeName, bool appendClientProcessId, IProcessVerifier processVerifier = null)
        {
            this.pipeName = pipeName;
            this.appendClientProcessId = appendClientProcessId;
            this.processVerifier = processVerifier;
        }

        public bool IsConnected => connection != null;

        public Task ConnectAsync()
        {
            lock (syncRoot)
            {
                if (connectTask == null || (connectTask.IsCompleted && connection == null))
                {
                    connectTask = ConnectUntilConnectedAsync();
                }
                return connectTask;
            }
        }

        public void BreakPipe()
        {
            connection?.Dispose();
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
            }
            disposeCancellation.Cancel();
            connection?.Dispose();
        }

        /// <summary>
        /// Sends a call and waits for its answer.
        /// </summary>
        internal async Task<IpcMessage> CallAsync(IpcMessage request)
        {
            var answer = new TaskCompletionSource<IpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            IpcConnection current;
            lock (syncRoot)
            {
                current = connection ?? throw new IpcDisconnectedException();
                request.Id = ++lastMessageId;
                pendingCalls[request.Id] = answer;
            }
            request.ClientPid = appendClientProcessId ? Environment.ProcessId : 0;
            request.UtcTimeStamp = DateTime.UtcNow;
            try
            {
                current.Send(request);
            }
            catch (Exception ex)
            {
                pendingCalls.TryRemove(request.Id, out _);
                throw new IpcDisconnectedException(ex);
            }
            return await answer.Task.ConfigureAwait(false);
        }

        private async Task ConnectUntilConnectedAsync()
        {
            var token = disposeCancellation.Token;
            while (true)
            {
                var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await stream.ConnectAsync(token).ConfigureAwait(false);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    stream.Dispose();
                    await Task.Delay(RetryDelay, token).ConfigureAwait(false);
                    continue;
                }
                catch (Exception)
                {
                    stream.Dispose();
                    throw;
                }

                int serverPid = PipePeer.GetProcessId(stream);
                if (processVerifier != null && !processVerifier.Verify(serverPid))
                {
                    Logger.Error($"Rejected IPC server process {serverPid} on pipe '{pipeName}'");
                    stream.Dispose();
                    await Task.Delay(RetryDelay, token).ConfigureAwait(false);
                    continue;
                }

                var newConnection = new IpcConnection(stream);
                bool reconnected;
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        newConnection.Dispose();
                        throw new ObjectDisposedException(nameof(IpcClient));
                    }
                    connection = newConnection;
                    reconnected = wasConnected;
                    wasConnected = true;
                }
                _ = Task.Run(() => ReadMessagesAsync(newConnection));
                Raise(reconnected ? OnReconnected : OnConnected);
                return;
            }
        }

        private async Task ReadMessagesAsync(IpcConnection current)
        {
            try
            {
                IpcMessage message;
                while ((message = await current.ReadAsync().ConfigureAwait(false)) != null)
                {
                    if (message.Type == IpcMessageType.Response)
                    {
                        if (pendingCalls.TryRemove(message.OriginalId, out var answer))
                        {
                            answer.TrySetResult(message);
                        }
                    }
                    else if (message.Type == IpcMessageType.Notification)
                    {
                        CallbackReceived?.Invoke(this, message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, $"IPC pipe '{pipeName}' dropped");
            }
            OnConnectionLost(current);
        }

        private void OnConnectionLost(IpcConnection lost)
        {
            lock (syncRoot)
            {
                if (connection != lost)
                {
                    return;
                }
                connection = null;
            }
            lost.Dispose();
            foreach (int id in pendingCalls.Keys)
            {
                if (pendingCalls.TryRemove(id, out var answer))
                {
                    answer.TrySetException(new IpcDisconnectedException());
                }
            }
            Raise(OnDisconnected);
            lock (syncRoot)
            {
                if (!disposed)
                {
                    connectTask = ConnectUntilConnectedAsync();
                }
            }
        }

        private void Raise(EventHandler handler)
        {
            try
            {
                handler?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"IPC client event handler failed on pipe '{pipeName}'");
            }
        }
    }
}
