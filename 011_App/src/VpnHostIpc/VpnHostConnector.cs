/*
 * Opens the VpnHost named-pipe client, exposes its command proxy as Svc and registers the supplied
 * events hub to receive VpnHost callbacks over the same connection. ConnectAsync can be called
 * again to reconnect, tearing down the previous client and invoker first. Pipe disconnects are
 * surfaced as ClientDropped.
 */
using System;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.NamedPipesIpc.Proxies;
using DorlaTor.Core.Security;

namespace VpnHostIpc
{
    // Command channel to the VpnHost over its named pipe.
    internal sealed class VpnHostConnector : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IProcessVerifier _junkVerifier;
        private readonly IVpnHostEventsHub _eventsHub;
        private IpcClient? _client;
        private ClientCallInvoker? _callInvoker;

        /// <summary>
        /// Null until a connect completes, and reset to null on reconnect or Dispose.
        /// </summary>
        public IVpnHostSvc? Svc { get; private set; }

        public event EventHandler? ClientDropped;

        public bool IsConnected => _client?.IsConnected == true;

        public VpnHostConnector(IProcessVerifier junk, IVpnHostEventsHub eventsHub)
        {
            _junkVerifier = junk;
            _eventsHub = eventsHub;
        }

        public async Task ConnectAsync()
        {
            // The old client is unhooked before it is disposed, so its disconnect cannot raise
            // ClientDropped for a connection that is being replaced.
            if (_client != null)
                _client.OnDisconnected -= OnClientConnection;

            _callInvoker?.Dispose();
            _client?.Dispose();
            Svc = null;

            _client = new IpcClient(DorlaTorProcess.VpnHostPipeName, true, _junkVerifier);
            _client.OnDisconnected += OnClientConnection;

            _callInvoker = new ClientCallInvoker(_client);
            // The hub is registered before the pipe connects, so it is already in place when the
            // connection opens.
            _callInvoker.Subscribe(typeof(IVpnHostEventsHub), _eventsHub);

            await _client.ConnectAsync();
            // Svc is set only after ConnectAsync completes; if connecting throws, Svc stays null
            // while the new client remains in place for the next attempt or for Dispose.
            Svc = new VpnHostSvcClient(_callInvoker);
            _logger.Info("Connected to VpnHost command pipe (callbacks enabled)");
        }

        public void Dispose()
        {
            // Uses the same unhook-then-dispose order as ConnectAsync; the fields are then nulled
            // so a second Dispose or a later ConnectAsync finds nothing to release.
            if (_client != null)
                _client.OnDisconnected -= OnClientConnection;

            _callInvoker?.Dispose();
            _client?.Dispose();
            _callInvoker = null;
            _client = null;
            Svc = null;
        }

        // Raised when the pipe client disconnects.
        private void OnClientConnection(object? sender, EventArgs e)
        {
            // Subscriber exceptions are logged and swallowed so they do not propagate into the
            // pipe client's disconnect handling.
            try
            {
                ClientDropped?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ClientDropped subscriber failed");
            }
        }
    }
}
