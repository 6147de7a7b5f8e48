using System;
using System.Collections.Generic;
using Callbacks;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using System.Threading;
using System.Threading.Tasks;

namespace IpcClients
{
    /// <summary>
    /// Implements ICommonServiceCallbacks over a named-pipe client: it keeps a table of registered
    /// callbacks, rebuilds its call invoker on each connect or reconnect, and gates outgoing calls
    /// on connection state.
    /// </summary>
    internal class ServiceCallbackHandler : ICommonServiceCallbacks
    {
        private static readonly Logger Logger;

        /// <summary>
        /// Holds at most one callback per CommandId; registering the same id again replaces the
        /// earlier callback.
        /// </summary>
        private readonly Dictionary<CommandId, ServiceCallback> handlers;
        /// <summary>
        /// Guards both the handlers table and the callInvoker field, which the connection event
        /// handlers change.
        /// </summary>
        private readonly object syncRoot;
        /// <summary>
        /// Set by the connect and reconnect handlers and reset after disconnect; SendCallAsync
        /// waits on it before sending.
        /// </summary>
        private readonly ManualResetEventSlim connectedEvent;

        private IpcClient ipcClient;
        /// <summary>
        /// Stays null until the first connection and again after disconnect cleanup.
        /// </summary>
        private ClientCallInvoker callInvoker;

        public ServiceCallbackHandler()
        {
            handlers = new Dictionary<CommandId, ServiceCallback>();
            syncRoot = new object();
            connectedEvent = new ManualResetEventSlim(false);
            ipcClient = new IpcClient(global::DorlaTor.Core.DorlaTorProcess.MainPipeName, true, new ProcessVerifierWrapper());
            // Subscribing here, before ConnectAsync can be called, ensures the first connection
            // reaches OnIpcConnected.
            GetIpcClient().OnConnected += OnIpcConnected;
            GetIpcClient().OnDisconnected += OnIpcDisconnected;
            GetIpcClient().OnReconnected += OnIpcReconnected;
        }

        public async Task ConnectAsync()
        {
            await ipcClient.ConnectAsync();
        }

        public IIpcClient GetIpcClient()
        {
            return ipcClient;
        }

        /// <summary>
        /// Returns this so registrations can be chained.
        /// </summary>
        public ServiceCallbackHandler RegisterHandler(CommandId commandId, ServiceCallback handler)
        {
            lock (syncRoot)
            {
                handlers[commandId] = handler;
                return this;
            }
        }

        public async Task SendCallAsync(Type interfaceType, string methodName, object parameters)
        {
            // Waits at most 5000 ms for a connection; on timeout it logs a warning and returns
            // without sending or throwing.
            if (!(connectedEvent?.Wait(TimeSpan.FromMilliseconds(5000)) ?? false))
            {
                Logger.Warn("IPC is not connected, cannot notify main service");
                return;
            }

            Logger.Trace("IPC connected event set");
            await (callInvoker?.ExecuteCallAsync(interfaceType, methodName, parameters));
        }

        public void ServiceStopRequested()
        {
            Logger.Info("ServiceStopRequested received");

            // The callback runs while the lock is held, so other threads calling RegisterHandler
            // or the connection handlers block until it finishes.
            lock (syncRoot)
            {
                if (handlers.TryGetValue(CommandId.ServiceStopRequest, out var handler))
                {
                    try
                    {
                        Logger.Info("Executing stop handler");
                        // Exceptions thrown by the callback are logged below and not rethrown to
                        // the caller.
                        handler?.Invoke(Array.Empty<object>());
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error executing ServiceStopRequest handler");
                    }
                }
                else
                {
                    Logger.Warn("No handler registered for ServiceStopRequest command");
                }
            }
        }

        private async void OnIpcDisconnected(object sender, EventArgs e)
        {
            // Cleanup runs on the thread pool, so the thread raising the event does not wait for
            // syncRoot.
            await Task.Run(CleanupAfterDisconnect);
        }

        private void OnIpcConnected(object sender, EventArgs e)
        {
            Logger.Info("IPC connected");
            lock (syncRoot)
            {
                try
                {
                    // A new invoker is built on each connect, and this object is subscribed as the
                    // ICommonServiceCallbacks implementation.
                    callInvoker = new ClientCallInvoker(ipcClient);
                    callInvoker.Subscribe(typeof(ICommonServiceCallbacks), this);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error during service connection initialization");
                }
                // Set even when initialization threw, so waiting senders are released either way.
                connectedEvent.Set();
            }
        }

        private void OnIpcReconnected(object sender, EventArgs e)
        {
            Logger.Info("IPC reconnected");
            lock (syncRoot)
            {
                try
                {
                    if (callInvoker == null)
                    {
                        callInvoker = new ClientCallInvoker(ipcClient);
                    }
                    else
                    {
                        // An existing invoker is unsubscribed first, so the subscription on the
                        // next line is not added twice.
                        callInvoker.Unsubscribe(typeof(ICommonServiceCallbacks), this);
                    }
                    callInvoker.Subscribe(typeof(ICommonServiceCallbacks), this);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error during service reconnection");
                }
                connectedEvent.Set();
            }
        }
        static ServiceCallbackHandler()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }

        private void CleanupAfterDisconnect()
        {
            Logger.Info("IPC disconnected");
            lock (syncRoot)
            {
                try
                {
                    // Unsubscribes before disposing, then clears the field so the next connect or
                    // reconnect builds a fresh invoker.
                    callInvoker?.Unsubscribe(typeof(ICommonServiceCallbacks), this);
                    callInvoker?.Dispose();
                    callInvoker = null;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error during service disconnection cleanup");
                }
                // After the reset, senders again wait up to 5000 ms for the next connection.
                connectedEvent.Reset();
            }
        }
    }
}
