/*
 * Declares the contract a VPN client service offers the app's pages and view models. It covers
 * gateway and server details, the signed-in user's profile and state, and connection status with
 * waitable connected and disconnected signals. It also holds feature toggles such as split tunnel
 * and kill switch, and operations to reconnect, disconnect, refresh the session and record a
 * failed update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommandLineParsing;

namespace DorlaTor.Contracts
{
	public interface IVpnService
	{
		ConnectionStatus2 PreferredProtocol { get; set; }

		bool HasLicense { get; }

		string GatewayLocation { get; set; }

		string GatewayCountryCode { get; set; }

		string GatewayIp { get; set; }

		string PlanId { get; set; }

		Version ClientVersion { get; }

		DorlaTor.ViewModel.MainPageVm MainPageVm { get; set; }

		DorlaTor.ViewModel.LoginPageVm LoginPageVm { get; }

		DorlaTor.ViewModel.SettingsPageVm SettingsPageVm { get; }

		DorlaTor.ViewModel.StatisticsPageVm StatisticsPageVm { get; }

		DorlaTor.Core.Ipc.Model.UserProfile UserProfile { get; set; }

		/// <summary>The same profile as UserProfile.</summary>
		DorlaTor.Core.Ipc.Model.UserProfile CurrentProfile { get; }

		DorlaTor.Core.Sdp.Models.UserState UserState { get; set; }

		/// <summary>
		/// A ManualResetEventSlim stays set until it is reset, so a thread that waits on it after
		/// the connection is made returns at once instead of blocking.
		/// </summary>
		ManualResetEventSlim ConnectedSignal { get; }

		ManualResetEventSlim DisconnectedSignal { get; }

		bool IsConnected { get; }

		DorlaTor.Core.Vpn.VPNConnectionState ConnectionState { get; }

		bool DpcCheckPassed { get; set; }

		bool IsTunnelActive { get; set; }

		string ServerName { get; }

		string ServerCountry { get; }

		string ServerCity { get; }

		DorlaTor.Enums.SplitMode? TunnelSplitMode { get; }

		bool IsAutoConnectEnabled { get; set; }

		string AgentVersion { get; }

		bool DpcCheckPerformedForUser { get; set; }

		/// <summary>
		/// Nullable, so besides true and false it can hold no result at all; read it together with
		/// DpcCheckPerformedForUser.
		/// </summary>
		bool? DpcCheckSucceeded { get; set; }

		bool IsSplitTunnelEnabled { get; set; }

		bool IsKillSwitchEnabled { get; set; }

		bool IsUserSignedIn { get; set; }

		List<DorlaTor.Core.Ipc.Model.UserNotification> UserNotifications { get; }

		DorlaTor.Core.Ipc.Model.SessionExpiringNotification SessionExpiringNotification { get; set; }

		/// <summary>
		/// The result is nullable, so callers must handle the case where no notice is returned.
		/// </summary>
		DorlaTor.Core.Ipc.Model.SessionExpiringNotification? TakeSessionExpiringNotice();

		void Reconnect();

		bool TryRefreshSession();

		bool IsSwgEnabled { get; set; }

		void Disconnect();

		/// <summary>Sets IsUserSignedIn.</summary>
		void SetLoggedIn(bool isLoggedIn);

		/// <summary>
		/// The app was started after an update that failed once the agents were stopped; the main
		/// page shows the failure once.
		/// </summary>
		bool IsUpdateFailed();

		void SetUpdateFailed(bool isUpdateFailed);
	}
}
