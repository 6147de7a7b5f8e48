using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Security;
using NLog;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// Named-pipe server: accepts any number of clients on one pipe name, checks each client
    /// process with the verifier, raises OnMessage for every message a client sends and writes
    /// messages back to one client or to all.
    /// </summary>
    public class IpcServer : IIpcServer, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string pipeName;

        private readonly PipeSecurity pipeSecurity;

        private readonly IProcessVerifier processVerifier;

        private readonly List<IpcConnection> connections = new List<IpcConnection>();

        private readonly TaskCompletionSource initialization = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        private CancellationTokenSource acceptCancellation;

        private int started;

        /// <summary>
        /// Set by Stop: no client is accepted any more, and a client that sends a message after
        /// it is disconnected instead of served. Clients already connected still receive
        /// callbacks until Dispose.
        /// </summary>
        private volatile bool stopped;

        public event EventHandler<ClientConnectedEventArgs> OnClientConnected;

        public event EventHandler<ClientConnectedEventArgs> OnClientDisconnected;

        public event EventHandler<MessageEventArgs> OnMessage;

        /// <param name="pipeName">Pipe name, without any prefix.</param>
        /// <param name="pipeSecurity">Access rules of the pipe on Windows; null gives read/write
        /// to authenticated users and full control to LocalSystem and administrators.</param>
        /// <param name="processVerifier">Check of each client process; null accepts any.</param>
        public IpcServer(string pipeName, PipeSecurity pipeSecurity = null, IProcessVerifier processVerifier = null)
        {
            this.pipeName = pipeName;
            this.pipeSecurity = pipeSecurity;
            this.processVerifier = processVerifier;
        }

        public Task InitializationTask => initialization.Task;

        public void Start()
        {
            if (Interlocked.Exchange(ref started, 1) != 0)
            {
                return;
            }
            acceptCancellation = new CancellationTokenSource();
            var token = acceptCancellation.Token;
            Task.Run(() => AcceptClientsAsync(token));
        }

        public void Stop()
        {
            stopped = true;
            acceptCancellation?.Cancel();
        }

        public void BroadcastCallback(IpcMessage message)
        {
            IpcConnection[] targets;
            lock (connections)
            {
                targets = connections.ToArray();
            }
            foreach (var connection in targets)
            {
                Send(connection, message);
            }
        }

        internal void Send(IpcConnection connection, IpcMessage message)
        {
            try
            {
                connection.Send(message);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Failed to send IPC message {message.Type} {message.SubType} on pipe '{pipeName}'");
            }
        }

        public void Dispose()
        {
            Stop();
            IpcConnection[] targets;
            lock (connections)
            {
                targets = connections.ToArray();
            }
            foreach (var connection in targets)
            {
                connection.Dispose();
            }
        }

        private async Task AcceptClientsAsync(CancellationToken token)
        {
            bool first = true;
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream stream;
                try
                {
                    stream = CreatePipeInstance(first);
                }
                catch (Exception ex)
                {
                    if (first)
                    {
                        initialization.TrySetException(ex);
                        return;
                    }
                    Logger.Error(ex, $"Failed to create an instance of pipe '{pipeName}'");
                    try
                    {
                        await Task.Delay(1000, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    continue;
                }

                if (first)
                {
                    first = false;
                    initialization.TrySetResult();
                }

                try
                {
                    await stream.WaitForConnectionAsync(token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    stream.Dispose();
                    if (!token.IsCancellationRequested)
                    {
                        Logger.Warn(ex, $"Waiting for a client on pipe '{pipeName}' failed");
                    }
                    continue;
                }
                _ = Task.Run(() => ServeClientAsync(stream));
            }
        }

        /// <summary>
        /// The first instance is created with FirstPipeInstance, so a pipe of this name that
        /// another process already holds makes the start fail instead of sharing the name.
        /// </summary>
        private NamedPipeServerStream CreatePipeInstance(bool first)
        {
            var options = PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None);
            if (OperatingSystem.IsWindows())
            {
                return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, options, 0, 0, pipeSecurity ?? CreateDefaultSecurity());
            }
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, options);
        }

        private static PipeSecurity CreateDefaultSecurity()
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }

        private async Task ServeClientAsync(NamedPipeServerStream stream)
        {
            int clientPid = PipePeer.GetProcessId(stream);
            if (processVerifier != null && !processVerifier.Verify(clientPid))
            {
                Logger.Warn($"Rejected IPC client process {clientPid} on pipe '{pipeName}'");
                stream.Dispose();
                return;
            }

            var connection = new IpcConnection(stream);
            lock (connections)
            {
                connections.Add(connection);
            }
            var clientArgs = new ClientConnectedEventArgs(clientPid);
            Raise(OnClientConnected, clientArgs);
            try
            {
                IpcMessage message;
                while (!stopped && (message = await connection.ReadAsync().ConfigureAwait(false)) != null && !stopped)
                {
                    try
                    {
                        OnMessage?.Invoke(this, new MessageEventArgs(message, connection));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"IPC message handler failed for {message.Type} {message.SubType} on pipe '{pipeName}'");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, $"IPC client {clientPid} dropped from pipe '{pipeName}'");
            }
            finally
            {
                lock (connections)
                {
                    connections.Remove(connection);
                }
                connection.Dispose();
                Raise(OnClientDisconnected, clientArgs);
            }
        }

        private void Raise(EventHandler<ClientConnectedEventArgs> handler, ClientConnectedEventArgs args)
        {
            try
            {
                handler?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"IPC client event handler failed on pipe '{pipeName}'");
            }
        }
    }
}
