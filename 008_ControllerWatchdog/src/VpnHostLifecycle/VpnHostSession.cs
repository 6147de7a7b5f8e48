/*
 * Connects a named-pipe command server to the process watcher. StartAsync builds the pipe server,
 * a call invoker that routes incoming calls to a host server object, and a callback proxy for
 * events. It then waits for the pipe to finish initializing. The pid of each client that connects
 * goes to the watcher, so the host shuts down when that client exits. The same shutdown action
 * goes to both the watcher and the host server.
 */
using NLog;
using ControllerWatchdog;
using VpnHostService;
using DorlaTor.Core;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using WireGuardFactories;
using Vpn.Protocols;
using DorlaTor.Core.Ipc.Service;
using System;
using System.Threading.Tasks;

namespace VpnHostLifecycle
{
	internal sealed class VpnHostSession : IDisposable
	{
		public VpnHostSession(Action onShutdown)
		{
			this.shutdownAction = onShutdown;
			this.controllerWatcher = new ControllerProcessWatcher(onShutdown);
		}

		/// <summary>
		/// Each field is stored as soon as its object is built, so Dispose can release whatever
		/// exists if a later step throws. The connection handler and the call handler are attached
		/// before Start is called.
		/// </summary>
		public async Task StartAsync()
		{
			ProcessVerifierWrapper processVerifier = new ProcessVerifierWrapper();
			this.commandServer = new IpcServer(DorlaTorProcess.VpnHostPipeName, null, processVerifier);
			this.commandServer.OnClientConnected += this.HandleClientConnected;
			this.callInvoker = new ServerCallInvoker(this.commandServer, false);
			IVpnHostEventsHub eventsHub = new IpcCallbackProxyFactory(this.callInvoker).Create<IVpnHostEventsHub>();
			IVpnProtocolFactory protocolFactory = new WireGuardProtocolFactory();
			this.vpnHostServer = new VpnHostServer(eventsHub, protocolFactory, this.shutdownAction);
			this.callInvoker.RegisterCallHandler(typeof(IVpnHostSvc), this.vpnHostServer);
			this.commandServer.Start();
			await this.commandServer.InitializationTask;
			VpnHostSession.Log.Info("VpnHost command pipe ready");
		}

		/// <summary>
		/// A client pid that is already gone, or that cannot be opened, causes shutdown immediately
		/// inside WatchClient.
		/// </summary>
		private void HandleClientConnected(object sender, ClientConnectedEventArgs e)
		{
			this.controllerWatcher.WatchClient(e.ClientPid);
		}

		/// <summary>
		/// Releases in order: unhook connections, stop the watcher, then the server, the invoker
		/// and the pipe. Null checks cover a session whose StartAsync never ran or failed partway.
		/// Only the invoker and pipe disposals are guarded, so a failure in either is logged and
		/// the remaining steps still run.
		/// </summary>
		public void Dispose()
		{
			if (this.commandServer != null)
			{
				this.commandServer.OnClientConnected -= this.HandleClientConnected;
			}
			this.controllerWatcher.Dispose();
			IDisposable server = this.vpnHostServer;
			if (server != null)
			{
				server.Dispose();
			}
			try
			{
				IDisposable invoker = this.callInvoker;
				if (invoker != null)
				{
					invoker.Dispose();
				}
			}
			catch (Exception ex)
			{
				VpnHostSession.Log.Warn(ex, "VpnHost command invoker dispose failed");
			}
			try
			{
				IDisposable pipeServer = this.commandServer;
				if (pipeServer != null)
				{
					pipeServer.Dispose();
				}
			}
			catch (Exception ex)
			{
				VpnHostSession.Log.Warn(ex, "VpnHost command server dispose failed");
			}
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private readonly Action shutdownAction;

		private readonly ControllerProcessWatcher controllerWatcher;

		private IpcServer commandServer;

		private ServerCallInvoker callInvoker;

		private VpnHostServer vpnHostServer;
	}
}
