using NLog;
using DorlaTor.Service;
using System;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;

namespace TrustedNetworks
{
	/// <summary>
	/// Reacts to trusted network events. On joining a trusted network it drops the VPN and notifies
	/// the UI. On leaving it reconnects only when always-on is enabled.
	/// </summary>
	public class TrustedNetworkMonitor
	{
		static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		NotificationSender vpnConnectionManager;
		NetworkMonitor trustedNetworkManager;
		ConnectionStateTracker networkManager;
		readonly CallbackHolder<DorlaTor.Core.Ipc.Client.ISvcToUiCallbacks> client;

		CallbackHolder<DorlaTor.Core.Ipc.Client.ISvcToUiCallbacks> GetClient()
		{
			return client;
		}

		DorlaTor.Core.Ipc.Client.ISvcToUiCallbacks GetCallback()
		{
			// The UI callback can be absent when no UI is attached, so every notification is
			// null-conditional and is skipped in that case.
			return GetClient()?.Callback;
		}

		public TrustedNetworkMonitor(
			NotificationSender vpnConnectionManager,
			NetworkMonitor trustedWifiNetworkManager,
			CallbackHolder<DorlaTor.Core.Ipc.Client.ISvcToUiCallbacks> client,
			ConnectionStateTracker networkManager
			)
		{
			Logger.Info("Trusted wired networks initialization started");

			this.vpnConnectionManager = vpnConnectionManager;
			this.networkManager = networkManager;
			trustedNetworkManager = trustedWifiNetworkManager;
			this.client = client;

			trustedNetworkManager.lsU1yU1auc(OnTrustedNetworkConnected);
			trustedNetworkManager.OnTrustedNetworkDisconnected += OnTrustedNetworkDisconnected;

			Logger.Info($"Trusted wired networks initialization finished");

			LogTrustedNetworkSettings();
		}

		public void LogTrustedNetworkSettings()
		{
			Logger.Info($"TrustedWiredNetworksEnabled: {ServiceSettings.Instance?.TrustedWiredNetworksEnabled}");

			if (ServiceSettings.Instance == null)
			{
				Logger.Warn("ServiceSettings.Instance is null");
				return;
			}
			if (ServiceSettings.Instance.TrustedWiredNetworks == null)
			{
				Logger.Warn("ServiceSettings.Instance.TrustedWiredNetworks is null");
				return;
			}

			Logger.Info(string.Format("Service settings contain {0} trusted network definitions", ServiceSettings.Instance.TrustedWiredNetworks.Length));

			foreach (TrustedWiredNetworkSetting s in ServiceSettings.Instance.TrustedWiredNetworks)
			{
				Logger.Info($"TrustedWiredNetworkDefinition: {s}");
			}
		}

		/// <summary>
		/// async void: an exception after the await cannot be caught by the event raiser. The UI is
		/// notified only after the disconnect completes.
		/// </summary>
		async void OnTrustedNetworkConnected(object sender, object args)
		{
			Logger.Info("Trusted network connected");

			await vpnConnectionManager.BeginDisconnectVpn();

			GetCallback()?.OnNotificationToUser(new UserNotification
			{
				Title = "Connected to a trusted network",
				MessagePt1 = "Always-On is now disabled as you are connected to a trusted network"
			});

			GetCallback()?.OnTrustedNetworkConnectionChanged(true);
		}

		async void OnTrustedNetworkDisconnected(object sender, object args)
		{
			Logger.Info("Trusted network disconnected");
			if (ServiceSettings.Instance?.AlwaysOnEnabled == true)
			{
				// Runs only when AlwaysOnEnabled is true. A missing settings instance counts as
				// disabled. The UI is told the trusted state is false either way.
				await CallTracer.pq64tWehsw(vpnConnectionManager, "OnTrustedNetworkDisconnected");
			}
			GetCallback()?.OnTrustedNetworkConnectionChanged(false);
		}
	}
}
