using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Service.PreLogonAccess.IPC.api.model;
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PlapEvents
{
    /// <summary>
    /// Events manager for PLAP operations.
    /// Handles communication between client and server for PLAP operations.
    /// </summary>
    internal sealed class PlapEventsManager : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        private readonly IIpcServer ipcServer;
        private bool disposed = false;
        /// <summary>
        /// Int flag rather than bool so Interlocked.Exchange can claim the first start atomically.
        /// </summary>
        private int started = 0;

        public event EventHandler<MessageEventArgs>? OnServerMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlapEventsManager"/> class.
        /// </summary>
        /// <param name="ipcServer">The IPC server instance to use for communication.</param>
        /// <exception cref="ArgumentNullException">Thrown when ipcServer is null.</exception>
        public PlapEventsManager(IIpcServer ipcServer)
        {
            Logger.Info("[PLAP] Initializing PLAP Events Manager.");
            
            this.ipcServer = ipcServer ?? throw new ArgumentNullException(nameof(ipcServer));
            // Subscribed before starting so no message arriving right after the server starts is
            // missed.
            ipcServer.OnMessage += OnIpcMessage;

            // Observe any fault so it does not surface as an unobserved task exception.
            StartAsync().ContinueWith(
                t => { _ = t.Exception; }, 
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Starts the PLAP Events Manager and begins listening for messages.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // Idempotency guard: only the first call starts the server.
            if (Interlocked.Exchange(ref started, 1) != 0)
            {
                Logger.Trace("[PLAP] StartAsync called more than once; ignoring subsequent calls.");
                return;
            }

            Logger.Info("[PLAP] Starting PLAP Events Manager.");

            ipcServer.Start();

            // First-instance bind is async; log any init failure.
            try
            {
                // Failures here are logged, not rethrown, so StartAsync completes normally and the
                // service keeps running without the credential provider channel.
                await ipcServer.InitializationTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex,
                    "[PLAP_INIT_FAILED] PLAP IPC server first-instance bind failed; PLAP credential provider will not function.");
            }
        }

        /// <summary>
        /// Broadcasts a message to all connected clients.
        /// </summary>
        public void BroadcastMessage(IpcMessage ipcMessage)
        {
            ipcServer.BroadcastCallback(ipcMessage);
        }

        /// <summary>
        /// Broadcasts a notification to all connected clients.
        /// </summary>
        public void BroadcastNotification(IpcMessage ipcMessage)
        {
            ipcServer.BroadcastCallback(ipcMessage);
        }

        private void OnIpcMessage(object sender, MessageEventArgs e)
        {
            Logger.Trace("[PLAP] Received IPC message from server.");
            
            IpcMessage? ipcMessage = e.Message;
            // A message-less event throws here, before any type checks, out of the server's
            // OnMessage callback.
            ArgumentNullException.ThrowIfNull(ipcMessage, nameof(ipcMessage));

            Logger.Trace($"[PLAP] Processing message - Type: '{Enum.GetName(ipcMessage.Type)}', SubType: '{ipcMessage.SubType}'");

            // Only MethodCall is accepted; anything else throws back into the IPC server rather
            // than being silently dropped.
            if (ipcMessage.Type != IpcMessageType.MethodCall)
            {
                Logger.Error(
                    "[PLAP] Rejecting message: Type {Type} not allowed on PLAP pipe (only MethodCall is allowed)",
                    ipcMessage.Type);
                throw new InvalidEnumArgumentException(
                    "[PLAP] Invalid IPC message Type '" +
                    Enum.GetName(ipcMessage.Type) +
                    "' on PLAP pipe");
            }

            // SubType travels as the enum name string, so the comparison is exact and
            // case-sensitive against "Start"'s name.
            string expectedSubType = Enum.GetName(PlapIpcMessageType.Start)!;
            if (ipcMessage.SubType != expectedSubType)
            {
                Logger.Error(
                    "[PLAP] Rejecting message: SubType '{SubType}' not allowed on PLAP pipe (only '{Allowed}' is allowed)",
                    ipcMessage.SubType, expectedSubType);
                throw new InvalidEnumArgumentException(
                    "[PLAP] Invalid IPC message SubType '" +
                    ipcMessage.SubType +
                    "' on PLAP pipe");
            }

            Logger.Trace("[PLAP] PLAP_START message received, invoking OnServerMessage event.");
            // Subscribers only ever see messages that passed both checks above.
            OnServerMessage?.Invoke(this, e);
        }

        /// <summary>
        /// Unsubscribing from OnMessage is not done here, so the server may still call OnIpcMessage
        /// after Stop.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // A second Dispose returns early, so Stop runs only once; the flag is not thread-safe.
            ipcServer.Stop();
            disposed = true;
        }
    }
}
