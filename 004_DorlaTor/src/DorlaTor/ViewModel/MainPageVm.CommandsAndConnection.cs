/*
 * Builds the main view model's commands and runs the connect/disconnect flow, the exit and logout
 * confirmations, the location lists and the reactions to VPN state changes. Commands created in
 * InitCommands lead into ConnectImpl, which picks DisconnectVpn or ConnectVpn from the current
 * state, the always-on setting and the canConnect flag. Exit and logout go through OpenExitWindow
 * or OpenLogoutWindow, which show either a plain confirmation or a code-entry dialog that hands
 * its retry countdown back to shared timer fields. ReadConfigs rebuilds LocationsVm from service
 * data, and UpdateLastConnections and UpdateQuickAccessLocations keep the recent list, the profile
 * and the quick-access list in step. OnConnectionStateChangedInternal reacts to incoming states,
 * and ApplyDisconnectedCleanup resets the UI after a disconnect.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using ManagedWifi;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NLog;
using Reporting;
using DorlaTor.Advanced.Constants;
using DorlaTor.Core.Abstract;
using DorlaTor.Core.Abstract.AbstractClass;
using DorlaTor.Core.Api.Models;
using DorlaTor.Core.AppInfo.Model;
using DorlaTor.Core.AppInfo.Model.Abstract;
using DorlaTor.Core.Configurations;
using static DorlaTor.Core.Constants;
using DorlaTor.Core.Diagnostics;
using DorlaTor.Core.Diagnostics.Enums;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Helpers;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Notifications;
using DorlaTor.Core.ProfileManager;
using DorlaTor.Core.ProfileManager.Abstract;
using DorlaTor.Core.ProfileManager.Model;
using DorlaTor.Core.Security;
using DorlaTor.Core.Security.Enums;
using DorlaTor.Core.Security.Mac;
using DorlaTor.Core.Services;
using DorlaTor.Core.Services.Abstract;
using DorlaTor.Core.Validations;
using DorlaTor.Core.Validations.FeatureValidation;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.EncryptionDll;
using DorlaTor.HardwareChecks;
using DorlaTor.Languages;
using DorlaTor.SysTray.Model;
using DorlaTor.Toast;
using DorlaTor.Toast.Enums;
using DorlaTor.Toast.Interfaces;
using DorlaTor.Toast.Model;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using static DorlaTor.Core.WebApiInterface.LocationResponse;
using VpnNetworks = DorlaTor.Core.Ipc.Model.VpnNetworks;
using DorlaTor.Core.Vpn.Abstract;
using DorlaTor.Core.Vpn.Contract;
using DorlaTor.TrustedNetworks.Contracts;
using System.Windows.Interop;
using Microsoft.VisualBasic.Logging;
using System.Reactive.Linq;

namespace DorlaTor.ViewModel
{
    using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here
	public partial class MainPageVm : SupportViewModelBase, IMainPageHost, IVpnSvcCallback
	{
		/// <summary>
		/// Wires each bindable command to its handler. Connect is enabled only while the canConnect
		/// field is true, so whenever that field changes, Connect.RaiseCanExecuteChanged must be
		/// called for bound controls to refresh, as DisconnectVpn does.
		/// </summary>
		protected void InitCommands()
		{
			HomeCommand = new RelayCommand(ShowHomePage);
			NetworksCommand = new RelayCommand(ShowLocationsPage);
			SupportCommand = new RelayCommand(ShowPageThree);
			StatisticsCommand = new RelayCommand(ShowStatisticsPage);
			SettingsCommand = new RelayCommand(ShowSettingsPage);
			LogoutCommand = new RelayCommand(OpenLogoutWindowImpl);
			ExitCommand = new RelayCommand(OpenExitWindowImpl);
			MinimizeCommand = new RelayCommand(MinimizeMainWindow);
			HideQuickAccessCommand = new RelayCommand(HideQuickAccess);
			CloseWindowCommand = new RelayCommand(CloseMainWindow);
			CloseQuickAccessWindowCommand = new RelayCommand(OnCloseQuickAccessWindowCommand);
			CloseNotificationWindowCommand = new RelayCommand<int>(CloseNotificationWindow);
			ShowQuickAccessNetworksCommand = new RelayCommand<bool>(ShowNetworksWindow);
			SettingsFromQuickAccessCommand = new RelayCommand(ShowSettingsFromQuickAccess);
			SupportQuickAccessCommand = new RelayCommand(SupportQuickAccessImpl);
			SettingsQuickAccessCommand = new RelayCommand(SettingsQuickAccessImpl);
			Connect = new RelayCommand(ConnectOrConfirmTrustedNetwork, () => canConnect);
			ConnectOrUpgrade = new RelayCommand(ConnectAndNavigate);
			SelectAndConnect = new RelayCommand<object>(ChangeSelectedNetwork);
			NavigateToLocationPageCommand = new RelayCommand(ShowLocationsPageDirect, CanChangeNetwork);
			CmdNavigateToSettings = new RelayCommand(ShowNetworkSettings);
			Upgrade = new RelayCommand(UpgradeCommandImpl);
		}

		/// <summary>
		/// Closes quick access and shows the main window before choosing the page. The index is a
		/// position rather than a named page, so it must match the main window's page order; the
		/// same applies to the 2 in SettingsQuickAccessImpl.
		/// </summary>
		private void SupportQuickAccessImpl()
		{
			CloseQuickAccessAndShowMain();
			SelectedPageIndex = 3;
		}

		private void SettingsQuickAccessImpl()
		{
			CloseQuickAccessAndShowMain();
			SelectedPageIndex = 2;
		}

		/// <summary>
		/// Routes through CallOnMainThread so the window is closed on the dispatcher thread.
		/// </summary>
		public void CloseQuickAccessWindow()
		{
			CallOnMainThread(CloseQuickAccess);
		}

		private void CloseQuickAccessAndShowMain()
		{
			_appCommands.CloseQuickAccessWindow();
			_appCommands.ShowMainWindow();
		}

		/// <summary>
		/// Builds the concrete code service and window wrappers. OpenExitWindow takes them as
		/// interfaces, so other implementations can be passed in instead.
		/// </summary>
		private void OpenExitWindowImpl()
		{
			OpenExitWindow(new ConfirmationCodeService(), new ConfirmationDialogWindowWrapper(), new CodeConfirmationWindowWrapper());
		}

		/// <summary>
		/// Shades the UI and then picks one of three cases in order. With DisableSignOut, the user
		/// must enter an admin code derived from the pre-shared key, tenant and user. With
		/// always-on enabled and no trusted network connected, a random code is shown for the user
		/// to type back. Otherwise a plain yes/no dialog appears. Unlike OpenLogoutWindow, this
		/// method does not check IsShaded first. The return value is the dialog result.
		/// </summary>
		public bool OpenExitWindow(IConfirmationCodeService confirmationCodeService, IConfirmationDialogWindowWrapper confirmationWindow, ICodeConfirmationWindowWrapper codeConfirmationWindow)
		{
			IsShaded = true;
			if (DisableSignOut)
			{
				OriginalCode = GetAdminConfirmationCode(confirmationCodeService);
				// This is true when the generated code equals the
				// ConfirmationCodeService.codeValidationErrorTryAgin sequence joined the same way.
				// The dialog then shows the validation-error text instead of the incorrect-code
				// text.
				var codeValidationError = OriginalCode == String.Join(",", ConfirmationCodeService.codeValidationErrorTryAgin.Select(i => i.ToString()).ToArray()).Replace(",", string.Empty);
				return OpenConfirmationWindowWithCode(codeConfirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode,
				_skinManager.ExitWindowCodeTitle, OriginalCode, codeValidationError, Resources.NeedCodeToQuit);
			}
			else if ((bool)CurrentProfile.AlwaysOnEnabled && !TrustedNetworkEnabledAndConnected)
			{
				// Random.Next excludes its upper bound, so the code ranges from 100000 to 999998
				// and always has six digits.
				OriginalCode = new Random(DateTime.Now.Millisecond).Next(100000, 999999).ToString();
				return OpenConfirmationWindowWithCode(codeConfirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode,
				_skinManager.ExitWindowCodeTitle, OriginalCode, false, Resources.NeedCodeToQuitAlwaysOn);
			}
			else
			{
				return OpenConfirmationWindow(confirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.Exit, _skinManager.ExitWindowTitle, _skinManager.ExitWindowText);
			}
		}
		/// <summary>
		/// If PreSharedKey is empty, LoadGlobalConfig is first requested on the main thread. The
		/// joined output simply concatenates the digit strings: [4,0,7] becomes "4,0,7" and then
		/// "407". Multi-digit elements also run together, so [12,3] and [1,23] both become "123".
		/// </summary>
		protected string GetAdminConfirmationCode(IConfirmationCodeService confirmationCodeService)
		{
			if (String.IsNullOrEmpty(PreSharedKey))
			{
				CallOnMainThread(LoadGlobalConfig);
			}
			int[] code = confirmationCodeService.GenerateCode(PreSharedKey, CurrentProfile.TenantId, CurrentProfile.UserID);
			return String.Join(",", code.Select(i => i.ToString()).ToArray()).Replace(",", string.Empty);
		}

		/// <summary>
		/// The quick-access window is closed only when the user approved the logout and the request
		/// came from quick access.
		/// </summary>
		private void OpenLogoutWindowImpl()
		{
			var logoutApproved = OpenLogoutWindow(new ConfirmationCodeService(), new ConfirmationDialogWindowWrapper(), new CodeConfirmationWindowWrapper());
			if (IsQuickAccess && logoutApproved)
			{
				_appCommands.CloseQuickAccessWindow();
			}
		}

		/// <summary>
		/// Returns false without opening anything while IsShaded is already set, so a second
		/// request cannot stack another dialog. Otherwise it follows the same three branches as
		/// OpenExitWindow, using the logout dialog types and texts. The plain logout dialog uses
		/// ExitWindowText as its body.
		/// </summary>
		public bool OpenLogoutWindow(IConfirmationCodeService confirmationCodeService, IConfirmationDialogWindowWrapper confirmationDialogWindow, ICodeConfirmationWindowWrapper codeConfirmationWindow)
		{
			if (!IsShaded)
			{
				IsShaded = true;
				if (DisableSignOut)
				{
					OriginalCode = GetAdminConfirmationCode(confirmationCodeService);
					var codeValidationError = OriginalCode == String.Join(",", ConfirmationCodeService.codeValidationErrorTryAgin.Select(i => i.ToString()).ToArray()).Replace(",", string.Empty);
					return OpenConfirmationWindowWithCode(codeConfirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.LogoutWithCode,
				_skinManager.LogoutWindowCodeTitle, OriginalCode, codeValidationError, Resources.NeedCodeToSignOut);
				}
				else if ((bool)CurrentProfile.AlwaysOnEnabled && !TrustedNetworkEnabledAndConnected)
				{
					// Same six-digit range as the exit case, from 100000 to 999998.
					OriginalCode = new Random(DateTime.Now.Millisecond).Next(100000, 999999).ToString();
					return OpenConfirmationWindowWithCode(codeConfirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.LogoutWithCode,
				_skinManager.LogoutWindowCodeTitle, OriginalCode, false, Resources.NeedCodeToSignOutAlwaysOn);
				}
				else
				{
					return OpenConfirmationWindow(confirmationDialogWindow, ConfirmationDialogVm.ConfirmationDialogType.Logout, _skinManager.LogoutWindowTitle, _skinManager.ExitWindowText);
				}
			}
			return false;
		}

		/// <summary>
		/// Outside quick access, the dialog is owned by and centred on the main window. From quick
		/// access, it is topmost and screen-centred instead. A null ShowDialog result counts as not
		/// confirmed.
		/// </summary>
		private bool OpenConfirmationWindow(IConfirmationDialogWindowWrapper confirmationWindow, ConfirmationDialogVm.ConfirmationDialogType dialogType, string title, string text)
		{
			if (!IsQuickAccess)
			{
				confirmationWindow.Owner = _application.MainWindow;
				confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
			{
				confirmationWindow.Topmost = true;
				confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}

			confirmationWindow.DialogType = dialogType;
			confirmationWindow.HeaderText = title;
			confirmationWindow.BodyText = text;
			confirmationWindow.Closing += OnTroubleshootingClosing;

			return confirmationWindow.ShowDialog() ?? false;
		}

		/// <summary>
		/// The code is displayed only when DisableSignOut is off, which is the random always-on
		/// code. The admin code is still set as OriginalCode for checking, but it is not shown.
		/// ValidatinError chooses which error message the dialog holds.
		/// </summary>
		private bool OpenConfirmationWindowWithCode(ICodeConfirmationWindowWrapper confirmationWindow, ConfirmationDialogVm.ConfirmationDialogType dialogType, string title, string code, bool ValidatinError, string body = "")
		{
			if (!IsQuickAccess)
			{
				confirmationWindow.Owner = _application.MainWindow;
				confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
			{
				confirmationWindow.Topmost = true;
				confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}
			confirmationWindow.DialogType = dialogType;
			confirmationWindow.HeaderText = title;
			confirmationWindow.BodyText = body;

			confirmationWindow.ShowCode(DisableSignOut ? false : true);
			confirmationWindow.OriginalCode = code;
			if (ValidatinError)
			{
				confirmationWindow.SetErrorMsg(Resources.CodeValidationError, ValidatinError);
			}
			else
			{
				confirmationWindow.SetErrorMsg(Resources.IncorrectCode, ValidatinError);
			}
			// Hands the stored countdown to the dialog and zeroes the field while the dialog owns
			// it. If the dialog closes with, say, 20 left, 20 is written back and the matching
			// timer restarts, so the next opening resumes from 20.
			if (dialogType == ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode)
			{
				confirmationWindow.RetriesCounter = _quiteTimerSecLeft;
				_quiteTimerSecLeft = 0;
			}
			else if (dialogType == ConfirmationDialogVm.ConfirmationDialogType.LogoutWithCode)
			{
				confirmationWindow.RetriesCounter = _LogoutTimerSecLeft;
				_LogoutTimerSecLeft = 0;
			}
			confirmationWindow.Closing += OnQuickAccessClosing;
			// Blocks until the dialog closes; a null result counts as false.
			var ret = confirmationWindow.ShowDialog() ?? false;
			if (confirmationWindow.RetriesCounter > 0)
			{
				if (dialogType == ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode)
				{
					_quiteTimerSecLeft = confirmationWindow.RetriesCounter;
					_quiteTimer.Start();
				}
				else if (dialogType == ConfirmationDialogVm.ConfirmationDialogType.LogoutWithCode)
				{
					_LogoutTimerSecLeft = confirmationWindow.RetriesCounter;
					_LogoutTimer.Start();
				}
			}
			return ret;
		}

		/// <summary>
		/// Re-posts itself to the dispatcher and returns when called off the UI thread. Null and
		/// automatic locations are ignored. A new location goes to the front, and the list is
		/// trimmed to four entries: with four items plus a new one, index 4 is removed. A location
		/// already at index 0 returns early, without touching the profile or quick access. Any
		/// other existing location is moved to the front.
		/// </summary>
		protected void UpdateLastConnections(LocationVm loc)
		{
			if (!_applicationDispatcher.CheckAccess())
			{
				_applicationDispatcher.BeginInvoke(UpdateLastConnections, loc);
				return;
			}

			if (loc == null || loc is AutomaticLocationVm)
				return;

			var index = LastConnectedLocations.IndexOf(loc);
			if (index == -1)
			{
				LastConnectedLocations.Insert(0, loc);
				for (int i = LastConnectedLocations.Count - 1; i > 3; i--)
					LastConnectedLocations.RemoveAt(i);
			}
			else
			{
				if (index == 0)
					return;

				LastConnectedLocations.Move(index, 0);
			}

			CurrentProfile.LastLocations.Clear();
			// Rewrites the profile's list from scratch in display order, then pushes it only when
			// a profile service is available.
			foreach (var item in LastConnectedLocations.Where(i => !(i is AutomaticLocationVm)))
				CurrentProfile.LastLocations.Add(item.LocationId);

			if (_applicationServices.UserProfileAppService != null)
				_applicationServices.UserProfileAppService.PushProfileUpdate();

			UpdateQuickAccessLocations();
		}
		/// <summary>
		/// The callback runs synchronously, and only when the dialog returns true; null and false
		/// both skip it.
		/// </summary>
		private void ShowTrustedNetworkConfirmation(Action onConfirmed)
		{
			var confirmed = _trustedNetworkDialogService.ShowTrustedNetworkConfirmation(IsQuickAccess);

			if (confirmed ?? false)
			{
				onConfirmed();
			}
		}
		/// <summary>
		/// Uses the current ConnectionState. CallerMemberName passes the calling method's name
		/// through for logging.
		/// </summary>
		protected void ConnectImpl([CallerMemberName] string caller = "unknown")
		{
			ConnectImpl(ConnectionState, caller);
		}
		/// <summary>
		/// The order of checks matters. With always-on, any active state blocks the toggle and
		/// shows the info panel, even when canConnect is true. Next comes the canConnect guard. An
		/// active state then leads to a disconnect and Disconnected leads to a connect. Any other
		/// state, such as Disconnecting, does nothing.
		/// </summary>
		private void ConnectImpl(VPNConnectionState connState, [CallerMemberName] string caller = "unknown")
		{
			if (AlwaysOnEnabled && connState.IsAnyOf(VPNConnectionState.Connected, VPNConnectionState.Connecting, VPNConnectionState.Degraded))
			{
				Logger.Info("Can't disconnect with always-on");
				IsInfoVisible = true;
				return;
			}
			if (!canConnect)
			{
				Logger.Info("canConnect = false");
				return;
			}

			if (connState.IsAnyOf(VPNConnectionState.Connected, VPNConnectionState.Connecting, VPNConnectionState.Degraded))
				DisconnectVpn(connState, caller);
			else if (connState == VPNConnectionState.Disconnected)
			{
				EventReporting.ReportEventAsync(ReportingEventV2.BuildInitManualConnectStartSingleEvent(DateTime.UtcNow), false);
				ConnectVpn(caller);
			}
		}

		/// <summary>
		/// With no selected location it returns without changing any state. Otherwise
		/// ConnectionState becomes Connecting before the request is made.
		/// </summary>
		private void ConnectVpn([CallerMemberName] string caller = "unknown")
		{
			IsFeedbackVisible = false;
			LocationVm activeLocation = SelectedConfiguration;

			if (activeLocation == null)
			{
				return;
			}
			ResetTopNotification();
			ConnectionState = VPNConnectionState.Connecting;
			ConnectToLocation(activeLocation, caller);
		}

		/// <summary>
		/// The predicate always returns true, so Handle treats every inner exception as handled and
		/// rethrows nothing. Only non-harmless ones are logged, and at most one error is shown
		/// however many failed. A null argument does nothing.
		/// </summary>
		protected void LogAndShowConnectionErrorsOnUiIfNeeded(AggregateException aggrEx)
		{
			bool showError = false;
			aggrEx?.Handle(ex =>
			{
				if (!IsHarmlessConnectionException(ex))
				{
					Logger.Error(ex, "Connection attempt failed");
					showError = true;
				}
				return true;
			});
			if (showError)
			{
				ShowConnectionError(ConnectionErrorType.MetworkErrorTryPro);
			}
		}
		/// <summary>
		/// Checks the exception and its direct inner exception only, one level deep, for a
		/// ConnectionAttemptException carrying one of the three listed codes.
		/// </summary>
		protected bool IsHarmlessConnectionException(Exception ex)
		{
			var connectionAttemptExMaybe = ex as ConnectionAttemptException ?? ex?.InnerException as ConnectionAttemptException;
			return
			 (connectionAttemptExMaybe != null
			 &&
			 connectionAttemptExMaybe.ErrorCode.IsAnyOf(
			  ConnectionAttemptErrorCode.TapAdapterNotFound,
			  ConnectionAttemptErrorCode.SecLibLicenseFailure,
			  ConnectionAttemptErrorCode.ConcurrentConnectionRequestFailure));
		}


		/// <summary>
		/// Clears canConnect and refreshes Connect so the button is disabled during the request.
		/// The previous state is recorded before setting Disconnecting.
		/// </summary>
		private Task DisconnectVpn(VPNConnectionState connState, [CallerMemberName] string caller = "unknown")
		{

			var msg = Resources.UserDisconnectsOrCancels;
			Logger.Info(msg + " Current main button state is " + connState.ToString() + " Caller: " + caller);
			canConnect = false;
			Connect.RaiseCanExecuteChanged();
			VPNConnectionState prevConState = ConnectionState;
			ConnectionState = VPNConnectionState.Disconnecting;
			var taskDc = _vpnSvcClient.DisconnectVpn(new DisconnectVpnArgs { userTriggered = true, disconnectReason = msg });
			// The status is read straight after the call. Only a task already canceled or faulted
			// at that moment takes the warning path; a task still running counts as success.
			var status = taskDc.Status;
			EventReporting.ReportEventAsync(ReportingEvent.BuildNetworkEvent("network|disconnect_user_initiated", SelectedConfiguration.LocationId, SelectedConfiguration.Name, SelectedProtocol.ToString()), false);
			if (!status.IsAnyOf(TaskStatus.Canceled, TaskStatus.Faulted))
			{
				CallOnMainThread(MarkConnectAllowed);
				// The feedback prompt with stars reset to zero appears only when leaving a fully
				// Connected state.
				if (prevConState == VPNConnectionState.Connected)
				{
					FeedbackNumberOfStars = 0;
					IsFeedbackVisible = true;
				}
			}
			else
			{
				Logger.Warn(taskDc.Exception, $"Not disconnecting - task status was: {status}");
			}

			return taskDc;
		}
		/// <summary>
		/// Shades the main UI while the update window is open modally and removes the shade once it
		/// closes.
		/// </summary>
		private void UpgradeCommandImpl()
		{
			ResetTopNotification();
			IsShaded = true;
			var updateWindow = new AutoUpdateWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
			updateWindow.ShowDialog();
			IsShaded = false;
		}

		internal async Task DisconnectAllActiveConnections(string disconnectReason)
		{
			// Completes when the service's disconnect-all request task completes.
			await _vpnSvcClient.DisConnectAll(new DisconnectVpnArgs { userTriggered = true, disconnectReason = Resources.UserDisconnectsOrCancels });
		}

		/// <summary>
		/// When cl is null or its Networks are default, LocationsVm stays as it was, but quick
		/// access is still refreshed. Otherwise a new list replaces LocationsVm, with an automatic
		/// entry appended when FindAutoLocation finds a match for the automatic network id.
		/// </summary>
		public void ReadConfigs(IVpnNetworks cl, string networkIdToSelect, bool isAutoLocation)
		{
			ObservableCollection<LocationVm> newVmLocations = new ObservableCollection<LocationVm>();
			if (cl != null)
			{
				if (!cl.Networks.IsDefault)
				{
					_automaticNetworkId = cl.AutomaticPublicNetworkId;
					foreach (var loc in cl.Networks.ToArray())
					{
						LocationVm vm = CreateLocationVm(loc, true);
						newVmLocations.Add(vm);
					}
					AutomaticLocationVm autoLoc = null;
					var selectedLocation = FindAutoLocation(newVmLocations, cl.AutomaticPublicNetworkId);
					if (selectedLocation != null)
					{
						autoLoc = new AutomaticLocationVm(selectedLocation, _internalDependenciesManager);
						newVmLocations.Add(autoLoc);
					}
					LocationsVm = newVmLocations;
					LocationVm locationToSelect = null;
					// With isAutoLocation the target may be null if no automatic entry was built.
					// A selection is applied only when nothing is selected yet, so a refresh does
					// not replace an existing choice.
					if (isAutoLocation)
						locationToSelect = autoLoc;
					else if (newVmLocations.Count > 0)
						locationToSelect = newVmLocations.FirstOrDefault(l => l.LocationId == networkIdToSelect);
					if (locationToSelect != null && SelectedConfiguration == null)
						SelectConfiguration(locationToSelect);
				}
			}

			UpdateQuickAccessLocations();
		}


		/// <summary>
		/// Non-automatic entries are reset to order 10, while automatic entries keep their flag.
		/// The profile ids are then numbered in order, and ids not found in LocationsVm are skipped
		/// without using a number. For example, [A, X, B] with X missing gives A=1 and B=2. The
		/// result keeps only Public entries, sorted by order, and at most three of them.
		/// </summary>
		private void UpdateQuickAccessLocations()
		{
			// set every location which is not quick access back to IsQuickAccess = false
			foreach (var loc in LocationsVm)
			{
				if (loc.IsQuickAccess && !(loc is AutomaticLocationVm))
				{
					loc.IsQuickAccess = false;
					loc.ListItemOrder = 10;
				}
			}
			if (CurrentProfile?.LastLocations != null)
			{
				var order = 1;
				foreach (var locationId in CurrentProfile.LastLocations)
				{
					var quickLocation = LocationsVm.FirstOrDefault(l => l.LocationId == locationId);
					if (quickLocation != null)
					{
						quickLocation.IsQuickAccess = true;
						quickLocation.ListItemOrder = order++;
					}
				}
			}
			QuickAccessLocations = new ObservableCollection<LocationVm>(LocationsVm.Where(l => l.NetType == "Public" && l.IsQuickAccess).OrderBy(l => l.ListItemOrder).Take(3));
			// Calls the collection-changed handler directly with null arguments so anything
			// depending on the lists is refreshed.
			_locationsVm_CollectionChanged(this, null);
		}

		/// <summary>
		/// The OpenVPN config is applied only when present and the install flag is true. The
		/// WireGuard config is always passed, even when null. The flag image load is started
		/// without being awaited.
		/// </summary>
		private LocationVm CreateLocationVm(Location loc, bool isOvpnInstallValid)
		{
			LocationVm vm = new LocationVm(loc);
			vm.DeletedByRemoteClient += RemoveLocationVm;
			if (loc.OpenVPNConfig != null && isOvpnInstallValid)
			{
				vm.SetOpenVPNConfig(loc.OpenVPNConfig);
			}
			vm.SetWireGuardConfig(loc.WireGuardConfig);
			vm.IsPrivateLocation = loc.IsPrivate;
			_imageProvider.LoadImageAsync(vm.FlagImageUri).ContinueWith(t =>
			{
				var result = t.Result;
				return result;
			});
			return vm;
		}

		/// <summary>
		/// Does nothing when the location is already selected. Passing null clears the selection
		/// and logs "None" as the new name. Property notifications are raised on the main thread.
		/// </summary>
		public void SelectConfiguration(LocationVm configuration)
		{
			if (configuration != SelectedConfiguration)
			{
				string prevLocationName = "None";
				if (SelectedConfiguration != null)
				{
					prevLocationName = SelectedConfiguration.Name;
					SelectedConfiguration.IsSelected = false;
				}
				if (configuration != null)
				{
					configuration.IsSelected = true;
				}
				SelectedConfiguration = configuration;
				CallOnMainThread(RaiseConnectAndNetworkProperties);
				Logger.Trace("Selected location changed from {0} to {1}", prevLocationName, configuration?.Name ?? "None");
			}
		}


		#region ConnectionState change events handling
		/// <summary>
		/// The new state is pushed to stateChanges before any UI side effects. The label timer
		/// starts here for Connecting and Connected, while ApplyDisconnectedCleanup stops and
		/// zeroes it. The WSL MTU check runs on the thread pool after each Connected state.
		/// </summary>
		public virtual void OnConnectionStateChangedInternal(VPNConnectionState newState, int popUpDelay)
		{
			stateChanges.OnNext(newState);
			if (newState == VPNConnectionState.Degraded)
			{
				ShowReconnectBaloon(popUpDelay);
			}
			if (newState == VPNConnectionState.Connected)
			{
				ResetTopNotification();
				Task.Run(OnWslMtuCheck);
			}

			if (newState == VPNConnectionState.Disconnected || newState == VPNConnectionState.Connected)
			{
				HideReconnectBaloon();
			}
			if (newState == VPNConnectionState.Connecting || newState == VPNConnectionState.Connected)
			{
				timerLabel.Start();
			}
			if (newState == VPNConnectionState.Disconnecting || newState == VPNConnectionState.Disconnected)
			{
				IsInfoVisible = false;
			}
			// The taskbar icon update is queued on the dispatcher rather than run inline.
			_applicationDispatcher.BeginInvoke(UpdateTaskbarIconState, Array.Empty<object>());

			if (newState == VPNConnectionState.Connected)
			{
				if (IsFeedbackVisible)
				{
					IsFeedbackVisible = false;
				}
			}
		}
		#endregion

		#region Wsl checks

		/// <summary>
		/// Warns only when the MTU exceeds 1350. GetEth0MtuFromWsl's negative failure codes never
		/// pass that test, so failures produce no notification. A reading of 1500 offers a command
		/// to change it to 1350.
		/// </summary>
		private void WarnIfWslMtuIsTooHigh()
		{
			const int suggestedWslMtu = 1350;
			var wslEth0Mtu = GetEth0MtuFromWsl();
			string wslWarnTitle = Resources.WslInternetAccessIssue;
			if (wslEth0Mtu > suggestedWslMtu)
			{
				Logger.Info($"WSL: eth0 mtu = {wslEth0Mtu}");
				TopNotification = new TopNotification()
				{
					Title = wslWarnTitle,
					MessagePt1 = Resources.WslFixMtu,
					Mode = TopNotificationMode.Expired,
					Command = new RelayCommand(() => LaunchWslMtuChange(wslEth0Mtu, suggestedWslMtu, wslWarnTitle), true),
					CommandTitle = Resources.FixWslInternetAccess,
					ResetCommand = new RelayCommand(ResetTopNotification, true),
					ResetEnabled = true,
				};
			}
		}

		/// <summary>
		/// Runs the pipeline inside WSL to print the digits that follow "mtu " for eth0. It returns
		/// -1 if the process did not start, -2 if there was no output and -3 if the output does not
		/// parse. int.TryParse accepts the trailing newline, so "1500\n" gives 1500. ReadToEnd
		/// waits for the output stream to close.
		/// </summary>
		private int GetEth0MtuFromWsl()
		{
			var consoleApp = new Process()
			{
				StartInfo = new ProcessStartInfo("wsl", @"ip link show dev eth0 |grep -oP 'mtu \K[0-9]{1,4}'; exit")
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardInput = true,
					RedirectStandardError = true,
					RedirectStandardOutput = true,
				}
			};

			using (consoleApp)
			{
				if (!consoleApp.Start()) return -1;
				if (consoleApp.StandardOutput.EndOfStream) return -2;

				return int.TryParse(consoleApp.StandardOutput.ReadToEnd(), out var result) ? result : -3;
			}
		}

		#endregion

		#region Close WPF Window

		private void CloseAllOfNotificationWindow()
		{
			Logger.Trace("CloseAllOfNotificationWindow() Call");
			// Invoke is synchronous, so the caller waits until the windows are closed.
			_applicationDispatcher.Invoke(CloseAllNotificationWindows);
		}
		#endregion

		/// <summary>
		/// The previous state is captured before it is overwritten. The disconnected balloon then
		/// appears only for a real transition of the currently selected location. The connect flag
		/// is re-enabled asynchronously on the dispatcher, and the new state is published from the
		/// thread pool.
		/// </summary>
		private void ApplyDisconnectedCleanup(LocationVm locVm = null)
		{
			var prevConState = ConnectionState;
			ConnectionState = VPNConnectionState.Disconnected;
			timerLabel.Stop();
			timerLabel.ResetTo(TimeSpan.Zero);
			_applicationDispatcher.BeginInvoke(EnableConnectFlag, Array.Empty<object>());
			TaskbarIconTooltip = GetDisconnectedTaskbarIconTooltip();

			if (locVm != null && locVm == SelectedConfiguration && prevConState != VPNConnectionState.Disconnected)
			{
				ShowConnectionStatusBaloon(string.Format(Resources.DisconnectedFrom, locVm.Name), locVm.FlagImageUri, true);
			}

			// Clear infos
			PrivateIpAddress = string.Empty;
			Logger.Info($"PrivateIpAddress cleared on ConnectionState = {ConnectionState}");

			UpdateQuickAccessLocations();

			ThreadPool.QueueUserWorkItem(PublishConnectionStateOnTick);
			Logger.Trace($"ConnectionState Change: {prevConState} => {ConnectionState}");
		}


	}


}
