/*
 * Holds the main page view-model's bindable state: connection state, uptime text, public IP,
 * upgrade hints, loading and filter text, and the command properties. Each setter returns early on
 * an equal value and then raises change notifications for itself and for the properties that
 * depend on it. Init wires commands, the user/version text, the plan flag, the OpenVPN install
 * check, the uptime clock, the last-connected list and a settings message subscription, then
 * queues InitState on the main thread. Service callbacks reconcile LocationsVm through
 * ChangeLocationsVm and CallOnMainThread, so the UI-bound collection is changed on the dispatcher
 * thread. Service connect and reconnect events subscribe to the hub, reset notices, start the
 * clock and re-enable connecting.
 */
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using NLog;
using Zenrora;
using Zenrora.Extensions;
using Zenrora.Helpers;
using Zenrora.TB;
using DorlaTor.AppGlobalServices;
using DorlaTor.Contracts;
using DorlaTor.Core;
using DorlaTor.Core.ClientLogsCollection;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WebApiInterface.Tunnels;
using DorlaTor.Core.WebApiInterface.Appium;
using DorlaTor.Utility;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;
using DorlaTor.Views;
using Clock;
using MonitorInterop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorlaTor.ViewModel
{
    using ProtocolType = global::DorlaTor.Core.Ipc.Model.ProtocolType; // DorlaTor.ProtocolType (the older settings window's) would hide it here

    public partial class MainPageVm : SupportViewModelBase, IMainPageHost, IVpnSvcCallback
    {
		/// <summary>
		/// The converter properties are raised before ConnectionState itself, so bindings on them
		/// see the new value first; nothing is raised when the state is unchanged.
		/// </summary>
		public VPNConnectionState ConnectionState
		{
			get { return _connectionState; }
			set
			{
				if (_connectionState == value)
					return;

				_connectionState = value;
				RaisePropertyChanged(() => HomeScreenConnectionStateToTextConverter);
				RaisePropertyChanged(() => ConnectDisconnectButtonTextConverter);
				RaisePropertyChanged(() => ConnectionStatusToTextConverter);
				RaisePropertyChanged(() => ConnectedDisconnectedToVisibleConverter);
				RaisePropertyChanged(() => ConnectedToVisibleConverter);
				RaisePropertyChanged(() => QuickAccessNetworksVisible);
				RaisePropertyChanged(() => IsKillSwitchOverlayVisible);

				// Only Disconnected and Failed clear the gateway location; every other state keeps
				// the last value.
				if (_connectionState == VPNConnectionState.Disconnected
					|| _connectionState == VPNConnectionState.Failed)
				{
					_appContext.GatewayLocation = "";
				}

				// On every real change the internal handler runs first, then ConnectionState and
				// AreChannelsRestoring are raised, and the public IP is refreshed last.
				OnConnectionStateChangedInternal(ConnectionState, 15000);
				RaisePropertyChanged(() => ConnectionState);
				RaisePropertyChanged(() => AreChannelsRestoring);

				UpdatePublicIp();
			}
		}

		public IObservable<VPNConnectionState> ConnectionStateChanges => stateChanges;

		public string TimeConnected
		{
			get => _timeConnected;
			private set
			{
				// Two null values or equal text return without a notification; the comparison is
				// ordinal, so "Abc" and "abc" count as different.
				if (_timeConnected == value || _timeConnected?.Equals(value, StringComparison.Ordinal) == true)
					return;

				_timeConnected = value;
				RaisePropertyChanged(() => TimeConnected);
			}
		}

		public string PublicIp
		{
			get => _publicIp;
			private set
			{
				if (_publicIp == value || _publicIp?.Equals(value, StringComparison.Ordinal) == true)
					return;

				_publicIp = value;
				RaisePropertyChanged(() => PublicIp);
			}
		}

		public bool IsUpgradeSuggested
		{
			get => _isUpgradeSuggested;
			set
			{
				if (_isUpgradeSuggested == value)
					return;

				_isUpgradeSuggested = value;
				RaisePropertyChanged(() => IsUpgradeSuggested);
			}
		}

		public string UpgradeSuggestion
		{
			get => _upgradeSuggestion;
			set
			{
				if (_upgradeSuggestion == value || _upgradeSuggestion?.Equals(value, StringComparison.Ordinal) == true)
					return;

				_upgradeSuggestion = value;
				RaisePropertyChanged(() => UpgradeSuggestion);
			}
		}

		/// <summary>
		/// Recomputed on each read from LocationsVm and _automaticNetworkId, which
		/// ReloadLocations_AutoLocation updates.
		/// </summary>
		public LocationVm AutoLocation => FindAutoLocation(LocationsVm, _automaticNetworkId);

		public bool ShowSuccessView
		{
			get => _showSuccessViewState;
			set
			{
				if (_showSuccessViewState == value)
					return;

				_showSuccessViewState = value;
				RaisePropertyChanged(() => ShowSuccessView);
			}
		}

		public bool TrustedNetworkEnabledAndConnected
		{
			set
			{
				// AlwaysOnEnabled and the always-on texts depend on this flag, so all of them are
				// re-raised together. RefreshConnectCommand is queued with BeginInvoke and runs
				// after the current dispatcher work.
				if (_trustedNetworkEnabledAndConnected != value)
				{
					_trustedNetworkEnabledAndConnected = value;
					RaisePropertyChanged(() => AlwaysOnOrTrustedNetworkVisible);
					RaisePropertyChanged(() => QuickAccessAlwaysOnOn);
					RaisePropertyChanged(() => QuickAccessTrustedNetworkOn);
					RaisePropertyChanged(() => TrustedNetworkBadgeVisible);

					RaisePropertyChanged(() => AlwaysOnText);
					RaisePropertyChanged(() => AlwaysOnShortText);
					RaisePropertyChanged(() => QuickAccessAlwaysOnText);
					RaisePropertyChanged(() => AlwaysOnTooltipText);
					RaisePropertyChanged(() => AlwaysOnEnabled);
					RaisePropertyChanged(() => TrustedNetworkEnabledAndConnected);

					RaiseTrustedNetworkIndicatorChanged();

					_applicationDispatcher.BeginInvoke(() => RefreshConnectCommand());
				}
			}
			get => _trustedNetworkEnabledAndConnected;
		}

		/// <summary>
		/// Reads CurrentProfile directly, so it needs profile info to be loaded.
		/// </summary>
		public ProtocolType SelectedProtocol => CurrentProfile.ProtocolType;

		public bool IsInfoVisible
		{
			get => _isInfoVisible;
			set
			{
				if (_isInfoVisible == value)
					return;

				_isInfoVisible = value;
				RaisePropertyChanged(() => IsInfoVisible);
			}
		}

		/// <summary>
		/// Returns the VPNConfigBase that will actually be connected with: prefer the
		/// protocol-specific config for the selected protocol, and fall back to OpenVPN then WireGuard.
		/// </summary>
		internal VPNConfigBase ResolvedSplitTunnelingConfig
		{
			get
			{
				// Null is returned in three cases: the protocol has no split tunneling, there is
				// no selected location, or split tunneling is off on that location.
				if (!SelectedProtocolSupportsSplitTunneling)
					return null;

				var loc = SelectedConfiguration?.Location;
				if (loc == null || !loc.SplitTunnelingEnabled)
					return null;

				var config = loc.GetConfig(SelectedProtocol);
				// When the protocol-specific config is missing for DorlaTorProtocol, the OpenVPN
				// config is tried before the WireGuard one. Other protocols get no fallback and
				// return null.
				if (config == null && SelectedProtocol == ProtocolType.Auto)
					config = loc.OpenVPNConfig ?? (VPNConfigBase)loc.WireGuardConfig;

				return config;
			}
		}

		/// <summary>
		/// Whether the current location + protocol have split tunneling settings.
		/// </summary>
		public bool SplitTunnelingEnabledOnSelectedLocation
			=> ResolvedSplitTunnelingConfig?.HasSplitTunnelingSettings() == true;

		/// <summary>
		/// How traffic is split on the current location + protocol:
		/// <see cref="SplitMode.Disabled"/> when there are no split tunneling settings,
		/// <see cref="SplitMode.Outside"/> for an exclusion list and
		/// <see cref="SplitMode.ThroughVpn"/> for an inclusion list. Returns <c>null</c> only
		/// when profile info is not available yet.
		/// </summary>
		internal SplitMode? TunnelSplitMode
		{
			get
			{
				// The CurrentProfile check comes first because ResolvedSplitTunnelingConfig reads
				// SelectedProtocol from the profile.
				if (CurrentProfile == null)
					return null;

				var cfg = ResolvedSplitTunnelingConfig;
				if (cfg == null || !cfg.HasSplitTunnelingSettings())
					return SplitMode.Disabled;

				// Example: a resolved config whose SplitTunnelingExclusionMode is true gives
				// Outside; when it is false the same settings give ThroughVpn.
				return cfg.SplitTunnelingExclusionMode
						? SplitMode.Outside
						: SplitMode.ThroughVpn;
			}
		}

		public bool DnsFilteringEnabledOnSelectedLocation
			=> SelectedConfiguration?.Location?.DnsFilteringEnabled == true;

		public bool PrivateDnsEnabledOnSelectedLocation
			=> SelectedConfiguration?.Location?.PrivateDNSEnabled == true;

		/// <summary>
		/// Always false while a trusted network is connected, whatever the profile says.
		/// </summary>
		public virtual bool AlwaysOnEnabled => !TrustedNetworkEnabledAndConnected && (bool)CurrentProfile.AlwaysOnEnabled;

		/// <summary>
		/// The conditions short-circuit, so kill switch settings are fetched only when connected
		/// with split tunneling on the location; the getter then waits synchronously for that call.
		/// </summary>
		public bool IsKillSwitchOverlayVisible
			=> ConnectionState == VPNConnectionState.Connected
			   && SelectedProtocolSupportsSplitTunneling
			   && SelectedConfiguration?.Location?.SplitTunnelingEnabled == true
			   && _applicationServices.ServiceConfigSvc.GetKillSwitchSettings().GetAwaiter().GetResult()
				   .IsKillSwitchEnabled == true;

		public string TaskbarIconTooltip
		{
			// No backing field: the text lives on the taskbar icon view-model.
			get => _applicationInfo.TaskbarIconVm.Text;
			set
			{
				if (TaskbarIconTooltip == value || TaskbarIconTooltip?.Equals(value, StringComparison.Ordinal) == true)
					return;

				_applicationInfo.TaskbarIconVm.Text = value;
				RaisePropertyChanged(() => TaskbarIconTooltip);
			}
		}

		public RelayCommand Connect
		{
			get { return _connect; }
			set
			{
				// The command setters compare with object.Equals and raise a notification only
				// when a different instance is assigned.
				if (object.Equals(_connect, value))
					return;

				_connect = value;
				RaisePropertyChanged(() => Connect);
			}
		}

		public RelayCommand ConnectOrUpgrade
		{
			get
			{
				return _connectOrUpgrade;
			}
			private set
			{
				if (object.Equals(_connectOrUpgrade, value))
					return;

				_connectOrUpgrade = value;
				RaisePropertyChanged(() => ConnectOrUpgrade);
			}
		}

		public ICommand Upgrade
		{
			get { return _upgrade; }
			private set
			{
				if (object.Equals(_upgrade, value))
					return;

				_upgrade = value;
				RaisePropertyChanged(() => Upgrade);
			}
		}

		public RelayCommand<object> SelectAndConnect
		{
			get { return _selectAndConnect; }
			private set
			{
				if (object.Equals(SelectAndConnect, value))
					return;

				_selectAndConnect = value;
				RaisePropertyChanged(() => SelectAndConnect);
			}
		}

		public RelayCommand NavigateToLocationPageCommand
		{
			get { return _navigateToLocationPage; }
			set
			{
				if (object.Equals(_navigateToLocationPage, value))
					return;

				_navigateToLocationPage = value;
				RaisePropertyChanged(() => NavigateToLocationPageCommand);
			}
		}

		public RelayCommand CmdNavigateToSettings
		{
			get { return _cmdNavigateToSettings; }
			set
			{
				if (object.Equals(_cmdNavigateToSettings, value))
					return;

				_cmdNavigateToSettings = value;
				RaisePropertyChanged(() => CmdNavigateToSettings);
			}
		}

		public bool IsLoading
		{
			get
			{
				return _isLoading;
			}
			set
			{
				if(_isLoading != value)
				{
					_isLoading = value;
					RaisePropertyChanged(() => IsLoading);
				}
			}
		}

		public string LoadingText
		{
			get => _loadingText;
			set
			{
				if (_loadingText == value || _loadingText?.Equals(value, StringComparison.Ordinal) == true)
					return;

				_loadingText = value;
				RaisePropertyChanged(() => LoadingText);
			}
		}

		public string OriginalCode
		{
			get => _originalCode;
			set
			{
				if (_originalCode == value || _originalCode?.Equals(value, StringComparison.Ordinal) == true)
					return;

				_originalCode = value;
				RaisePropertyChanged(() => OriginalCode);
			}
		}

		public string LocationsFilterText
		{
			get => _locationsFilterText;
			set
			{
				if (_locationsFilterText == value || _locationsFilterText?.Equals(value, StringComparison.Ordinal) == true)
					return;

				_locationsFilterText = value;
				RaisePropertyChanged(() => LocationsFilterText);
				// The filter refresh is queued on the dispatcher, so it runs after the
				// notification for the new text.
				_applicationDispatcher.BeginInvoke(() => RefreshLocationsFilter());
			}
		}

		public ICommand CmdClearSearchText
		{
			// Created lazily on first read; executing it sets the filter text to "", which
			// refreshes the filter through the setter.
			get => _cmdClearSearchText ?? (_cmdClearSearchText = new RelayCommand(CmdClearSearchText_Execute));
			set
			{
				if (object.Equals(_cmdClearSearchText, value))
					return;

				_cmdClearSearchText = value;
				RaisePropertyChanged(() => CmdClearSearchText);
			}
		}

		private void CmdClearSearchText_Execute()
		{
			LocationsFilterText = "";
		}

		protected void Init()
		{
			// Command and support-tab setup is wrapped so that a failure is only logged and the
			// rest of Init still runs.
			try
			{
				InitCommands();
				InitSupportTab();

				var appVersion = _dorlaTorApp.CurrentVersion;
				// Names come from the user state when it is present and from the profile
				// otherwise, followed by " - " and the app version.
				if (_appContext.UserState != null)
					UserAndVersion =
						$"{_appContext.UserState.FirstName} {_appContext.UserState.LastName} - {appVersion}";
				else
					UserAndVersion = $"{CurrentProfile.UserFirstName} {CurrentProfile.UserLastName} - {appVersion}";
			}
			catch (Exception ex)
			{
				Logger.Warn("Fail to init ... " + ex.Message);
			}

			// The plan is detected only by the substring "enterprise" in the plan id. A
			// null plan id means not enterprise.
			IsEnterprisePlan = _appContext.PlanId != null &&
							   _appContext.PlanId.Contains("enterprise");
			// Page 0 is selected, so the statistics page is told it is not selected, because the
			// index is not 4.
			SelectedPageIndex = 0;
			_appContext.StatisticsPageVm?.SetPageSelected(SelectedPageIndex == 4);

			// The result is kept in ovpnInstallOk and passed to every CreateLocationVm call later.
			ovpnInstallOk = OpenVPNConfig.IsOpenVpnInstallationOk();
			if (!ovpnInstallOk)
				SetOvpnInstallationIssue();

			// The clock is only created and hooked here; OnWinServiceConnectedOrReconnectedImpl
			// starts it.
			timerLabel = new UptimeClock();
			timerLabel.AddTicked(UpdateTimeConnected);

			NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;

			//adding lasConnectedLocation list to our datasource
			foreach (var idFromProfile in CurrentProfile.LastLocations)
			{
				var locVm = LocationsVm.FirstOrDefault(x => x.LocationId == idFromProfile);
				if (locVm != null)
					LastConnectedLocations.Add(locVm);
			}

			MessengerInstance.Register<DorlaTor.Messages.UserSettingsChangedMessage>(this,
				OnSettingsChangedByUser);

			// If ClientVersion is null, the lifted comparison with a null major is false, so only
			// DpcCheckPassed decides.
			_showSuccessView = _appContext.DpcCheckPassed
				|| _applicationInfo.CurrentAppVersion.Major > _appContext.ClientVersion?.Major;
			CallOnMainThread(InitState);

			_ = UpdateImagesAsync(LocationsVm.OfType<LocationVm>().ToArray());
			// Both timers tick once per second (1000 ms) but are not started here; each handler
			// decrements its counter.
			_LogoutTimer = new System.Timers.Timer(1000);
			_LogoutTimer.Elapsed += __LogoutTimer_Elapsed;

			_quiteTimer = new System.Timers.Timer(1000);
			_quiteTimer.Elapsed += __quiteTimer_Elapsed;
		}

		private void __quiteTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Example: with 3 seconds left, the third tick reaches 0, stops the timer and pins the
			// counter at 0.
			_quiteTimerSecLeft--;
			if (_quiteTimerSecLeft <= 0)
			{
				_quiteTimer.Stop();
				_quiteTimerSecLeft = 0;
			}
		}

		private void __LogoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			_LogoutTimerSecLeft--;
			if (_LogoutTimerSecLeft <= 0)
			{
				_LogoutTimer.Stop();
				_LogoutTimerSecLeft = 0;
			}
		}

		/// <summary>
		/// Address changes are only logged here.
		/// </summary>
		private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
		{
			Logger.Info("NetworkChanged event");
		}

		public void OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs args)
        {
            // The id is looked up among LocationVm entries only; a missing match means it is
            // already gone, and the call ends with a log line.
            var locVm = LocationsVm.OfType<LocationVm>().FirstOrDefault(x => x.LocationId == args.networkId);

			if (locVm == null)
            {
                Logger.Info($"OnDeferredVpnNetworkRemoval: no LocationVm found for networkId='{args.networkId}' (name='{args.networkName}'); already removed, skipping.");
                return;
            }

            CallOnMainThread(() => locVm.IsDeletedByRemoteClient());
        }

		public void OnVpnNetworksChanged(OnVpnNetworksChangedArgs args)
        {
            // This is recorded before any location is removed, added or reconciled, so the reload can tell
            // a first arrival of locations from a loss of all of them.
            var hadLocationsBeforeReload = LocationsVm.Any(NotDummyLocation);
            // change existing LocatioinVms in LocationsVm to Deleted
            AutomaticLocationVm autoVm = null;
            var allUndeletedAndNew = new List<LocationVm>();

            // The loop works on a snapshot, so collection changes queued through ChangeLocationsVm
            // cannot disturb it. A deleted location is only marked, not removed, and its update is
            // still applied if the id is also in updatedOrUnchanged.
            foreach (var locVm in LocationsVm.ToArray())
            {
                if (locVm is AutomaticLocationVm curAutoVm)
				    autoVm = curAutoVm;

                if (args.locationIdsToDelete.Contains(locVm.LocationId))
                    CallOnMainThread(() => locVm.IsDeletedByRemoteClient());
                else
                    allUndeletedAndNew.Add(locVm);

                if (args.updatedOrUnchanged.TryGetValue(locVm.LocationId, out var updatedLoc))
                    locVm.UpdateLocation(updatedLoc);
			}

            // now add in any LocationVm's that are in locationsToAdd but not in LocationsVm
            foreach (var loc in args.locationsToAdd ?? Enumerable.Empty<Location>())
            {
				// Checking both lists stops duplicates: if locationsToAdd lists an id twice, the
				// first copy goes into allUndeletedAndNew and the second is skipped.
				if (!allUndeletedAndNew.Any(x => x.LocationId == loc.Id) && !LocationsVm.Any(x=>x.LocationId == loc.Id))
                {
                    var locVm = CreateLocationVm(loc, ovpnInstallOk);
                    allUndeletedAndNew.Add(locVm);

                    ChangeLocationsVm(coll => coll.Add(locVm));
                }
            }

            // The automatic entry found in the loop and the pre-reload flag let the reconciliation
            // tell an add from an update or a removal.
            ReloadLocations_AutoLocation(allUndeletedAndNew, args.newAutomaticLocationId, autoVm, hadLocationsBeforeReload);

            // Selection, images and network properties are settled after the reconciliation, with
            // the UI steps queued on the main thread.
            CallOnMainThread(SelectFirstLocationIfNone);
            _ = UpdateImagesAsync(allUndeletedAndNew);

            CallOnMainThread(RaiseNetworkPropertiesChanged);
        }

        protected async Task UpdateImagesAsync(IEnumerable<LocationVm> allUndeletedAndNew)
        {
			// The images are refreshed as RefreshImagesAsync (MainPageVm.AsyncHandlers.cs) does it.
			await RefreshImagesAsync(allUndeletedAndNew);
        }

        /// <summary>
        /// Stores the new automatic id first, so AutoLocation reflects it from now on. If both the
        /// old and new automatic entries exist but their ids differ, none of the three branches
        /// applies and the existing entry is left in place.
        /// </summary>
        private void ReloadLocations_AutoLocation(List<LocationVm> allUndeletedAndNew, string newAutomaticLocationId, AutomaticLocationVm curAutoVm, bool hadLocationsBeforeReload)
        {
            _automaticNetworkId = newAutomaticLocationId;
            var autoLocVm = FindAutoLocation(allUndeletedAndNew, newAutomaticLocationId);

            // see if automatic location has been added/updated/removed

            // updated
            if (curAutoVm != null && autoLocVm != null && curAutoVm.LocationId == autoLocVm.LocationId)
                curAutoVm.UpdateLocation(autoLocVm);
            // added
            else if (curAutoVm == null && autoLocVm != null)
            {
                curAutoVm = new AutomaticLocationVm(autoLocVm, _internalDependenciesManager);
                ChangeLocationsVm(coll => coll.Insert(0, curAutoVm));
            }
            // deleted
            else if (curAutoVm != null && autoLocVm == null)
            {
                // The selection is cleared before removal, so it never points at an entry no
                // longer in LocationsVm.
                if (curAutoVm == SelectedConfiguration)
                    SelectedConfiguration = null;

                ChangeLocationsVm(coll => coll.Remove(curAutoVm));
            }

            // If there previously were no locations and some new locations arrived, 
            // we select the first location and automatically connect
            var newLocationsAvailable = LocationsVm.Any(NotDummyLocation);
            if (!hadLocationsBeforeReload && newLocationsAvailable)
                SelectNewLocation();

            // If there previously were some locations and no new locations arrived, 
            // we remove the current selected so it will show the dummy location
            // and if the user gets disconnected he'll see dummy location
            if (hadLocationsBeforeReload && !newLocationsAvailable)
                SelectedConfiguration = null;
        }

        /// <summary>
        /// Fire-and-forget: callers do not wait for it, and ConnectAndNavigate runs on the
        /// dispatcher.
        /// </summary>
        private async void SelectNewLocation()
        {
            await _applicationDispatcher.InvokeAsync(async () =>
            {
                ConnectAndNavigate();
                // wait for connect to take effect
                await Task.Delay(500);
            });
        }

        private void RemoveLocationVm(LocationVm locVm)
        {
            // Throws when called off the dispatcher thread, because both collections are UI-bound.
            if (!_applicationDispatcher.CheckAccess())
                throw new InvalidOperationException("RemoveLocationVm should only be called from the main thread.");

            LocationsVm.Remove(locVm);
            LastConnectedLocations.Remove(locVm);

            // A removed selected entry triggers a new selection and connect.
            if (locVm.IsSelected)
                SelectNewLocation();

        }

        private void ChangeLocationsVm(Action<ObservableCollection<LocationVm>> act)
        {
            // Collection changes are marshalled to the main thread and then done through the
            // dispatcher's Invoke, so every change to LocationsVm goes one way.
            CallOnMainThread(() =>
            {
                _applicationDispatcher.Invoke(() =>
                {
                    act(LocationsVm);
                });
            });
        }
        /// <summary>
        /// Runs the action inline on the dispatcher thread and queues it otherwise, so callers off
        /// that thread cannot assume it has finished on return.
        /// </summary>
        private void CallOnMainThread(Action act)
        {
            if (!_applicationDispatcher.CheckAccess())
                _applicationDispatcher.BeginInvoke(act);
            else
                act();
        }

		protected override void OnStatisticsPageHidden()
		{
			CallOnMainThread(ResetPageIfStatisticsHidden);
		}

        public bool CheckIfUpgradeRequiredAndShowNotification(IAppConfig appConfig)
        {
            // With no pending rollout the method returns false, and clears the suggestion only
            // when the rollout state is known.
            if (!IsRolloutVersionPending(appConfig))
            {
                if (IsRolloutStateKnown(appConfig))
                    ClearUpgradeSuggestion();
				return false;
			}
            
            //For now, we want to start a manual update only if the user doesn't have auto-updates enabled.

            if (!(bool)CurrentProfile.AutomaticUpdates)
                {
                    ShowUpgradeNotification(appConfig);
                    SetUpgradeSuggestedIfForced();
                }
			return true;
		}

		private bool IsRolloutVersionPending(IAppConfig appConfig)
        {
            // A null config or an unparsable LatestVersion means nothing is pending; the
            // troubleshooting flag forces true before parsing is tried.
            if (appConfig == null)
                return false;

			if (TroubleshootingFlags.SimulateNewVersionAvailable())
                return true;

			if (!Version.TryParse(appConfig.LatestVersion, out var latestVersion))
				return false;

			return VersionHelper.NeedRolloutTo(_applicationInfo.CurrentAppVersion, latestVersion);
		}


		public void InitState()
        {
			// The preshared key is read before anything else uses the app config.
			_preSharedKey = GetAppConfig().TrueAlwaysOnConfirmationPresharedKey;

			var showUpgradedNotification = false;
			// The upgraded notice is shown only when no upgrade is pending and a DPC check was
			// performed for this user.
			if (!CheckIfUpgradeRequiredAndShowNotification(GetAppConfig()))
			{
				if (_appContext.DpcCheckPerformedForUser)
				{
					Logger.Trace("showUpgradedNotification = true");
					showUpgradedNotification = true;
				}
			}

			// When disconnected, the tooltip comes from GetDisconnectedTaskbarIconTooltip;
			// otherwise it is the short app name followed by the state in parentheses.
			TaskbarIconTooltip = ConnectionState == VPNConnectionState.Disconnected
				? GetDisconnectedTaskbarIconTooltip()
				: _skinManager.AppDispNameShort + " (" + ConnectionState + ")";

			// don't let this prevent the window from appearing
			ThreadPool.QueueUserWorkItem(_ =>
			{
				Debug2.IsForDebug = true;
				
				// A location from the command line gets a fresh LocationVm that is selected and
				// appended; an optional protocol overrides the profile before connecting. All of
				// this runs on the dispatcher.
				if (GetConnectCommandFromArgumentsOrNull(out var location, out var protocol))
				{
					Debug2.Assert("Command Line: requested VPN=" + location.Name + " protocol=" + protocol);
					_applicationDispatcher.BeginInvoke(() =>
					{
						SelectedConfiguration = CreateLocationVm(location, ovpnInstallOk);
						ChangeLocationsVm(coll => coll.Add(SelectedConfiguration));

						if (protocol != null)
							CurrentProfile.ProtocolType = protocol.Value;

						ConnectOrConfirmTrustedNetwork();
					});
				}
				else
				{
					Debug2.Assert("Command Line Didn't provide auto login");
				}
			});

			// This is a separate work item, so its order relative to the command-line work item is
			// not fixed.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				if (showUpgradedNotification)
					_dorlaTorApp.ShowNotification("DorlaTor", Translations.YouHaveBeenUpgradedToDotDotDot.Translate(),
						TrayIcon.BalloonIcon.Info);
				// Hooks the service connection events and shows the service's pending notices and
				// the in-window upgraded notice (MainPageVm.ServiceCallsAndNotices.cs); nothing else calls it.
				HandleWinServiceEvents(showUpgradedNotification);
			});
		}

		protected void OnWinServiceDisconnected(object sender, EventArgs args)
		{
			// Does nothing when connecting is already disabled; otherwise DisableConnect is queued
			// on the dispatcher.
			if (canConnect == false)
                return;

			_applicationDispatcher.BeginInvoke(() => DisableConnect());
		}

		private void OnWinServiceConnected(object sender, EventArgs args)
		{
			// Only a first connection re-raises the always-on properties; a reconnect skips that.
			OnWinServiceConnectedOrReconnected(false);
			RaiseAlwaysOnPropertiesChanged();
		}

		private void OnWinServiceReconnected(object sender, EventArgs args)
		{
			OnWinServiceConnectedOrReconnected(true);
		}


		void OnWinServiceConnectedOrReconnected(bool reconnected)
		{
			try
			{
				OnWinServiceConnectedOrReconnectedImpl(reconnected);
			}
			catch (Exception ex)
			{
				// The exception is logged and rethrown, so it still reaches whoever raised the
				// service event.
				Logger.Error(ex);
				throw;
			}
		}

		private async Task ConnectToVpnHub()
		{
			await SubscribeAndPushStateAsync();
		}

		protected void OnWinServiceConnectedOrReconnectedImpl(bool reconnected)
		{
			// Blocks until the hub subscription and state push complete, before notices are reset.
			ConnectToVpnHub().GetAwaiter().GetResult();

			ResetTopNotification();
			// A reconnect balloon appears when reconnecting or connected; in any other state it is
			// hidden.
			if (ConnectionState == VPNConnectionState.Reconnecting || ConnectionState == VPNConnectionState.Connected)
			{
				ShowReconnectBaloon(15000);
			}
			else
			{
				HideReconnectBaloon();
			}

			timerLabel.Start();
			UpdatePublicIp();

			// EnableConnect is queued only when connecting is currently disabled.
			if (canConnect)
                return;

			_applicationDispatcher.BeginInvoke(() => EnableConnect());
		}

		Point? getMonitorRightBottomForQaWindow()
        {
            // Value 2 is the Win32 MONITOR_DEFAULTTONEAREST flag, so a window that is off every
            // screen still resolves to a monitor.
            const uint monitorDefaultToNearest = 2;
            var qaWindow = _appCommands._quickAccessWindow;

            var wih = new WindowInteropHelper(qaWindow);
            // The handle is forced to exist even when the window has never been shown, so
            // MonitorFromWindow gets a valid handle.
            wih.EnsureHandle(); // ensure the window handle is created

            var monitorHandle = MonitorNativeApi.MonitorFromWindow(wih.Handle, monitorDefaultToNearest);

            var monitorInfo = new MonitorNativeApi.MonitorInfoEx();
            monitorInfo.PrepareForCall();
            // Null is returned when the monitor info cannot be read.
            if (!MonitorNativeApi.GetMonitorInfo(monitorHandle, ref monitorInfo))
                return null;

            //needs to be in DPI units or Wndows will consider this can perfectly fit on secondary montior
            var bottomRightWindowCorner = new Point(monitorInfo.WorkRect.Right, monitorInfo.WorkRect.Bottom);

            var source = PresentationSource.FromVisual(qaWindow);
            // Converts device pixels to device-independent units. Example: at 150% scaling, a
            // work-area corner of (1920, 1040) becomes (1280, about 693.3).
            Matrix matrix = source.CompositionTarget.TransformFromDevice;
            return matrix.Transform(bottomRightWindowCorner);
        }

        private void CloseQuickAccessWindowCommandImpl()
        {
            // The flag is cleared after the quick access window closes, and then the main window
            // is shown.
            _appCommands.CloseQuickAccessWindow();

            IsQuickAccess = false;
            _appCommands.ShowMainWindow();
        }
    }
}
