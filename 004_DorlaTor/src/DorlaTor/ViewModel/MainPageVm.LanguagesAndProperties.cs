/*
 * Exposes localized strings, display text and visibility derived from connection state, and
 * change-notifying properties and commands for the main page's bindings. Derived properties are
 * computed on each read from ConnectionState, Resources or _appContext, so bindings see a new
 * value only when something raises PropertyChanged for that name; ChangeLanguage does this for the
 * localized names after switching culture. IsSdpRestoring and IsInternetAccessibleInternal
 * together decide AreChannelsRestoring, and OnSdpOrGrpcRestoringChanged turns a restoring period
 * longer than 30 seconds into IsRestartAvailable. LocationsVm feeds a grouped, sorted,
 * text-filtered view and quick-access updates, both queued through the application dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using GalaSoft.MvvmLight.Command;

using DorlaTor.Core.Ipc.Service;
using DorlaTor.Languages;
using DorlaTor.LocalizedGroups;
using LoginType = DorlaTor.Core.Ipc.Service.LoginType;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Vpn;

namespace DorlaTor.ViewModel
{
    public partial class MainPageVm : SupportViewModelBase, ViewModelContracts.IMainPageHost, IVpnSvcCallback
    {
        #region Languages

        /// <summary>
        /// Each string property here reads Resources on every get, so it returns text for the
        /// current thread culture; ChangeLanguage re-raises these names so bound text refreshes
        /// after a switch.
        /// </summary>
        public string CtAlwaysOnReconnecting_UntilReestablished => Resources.CtAlwaysOnReconnecting_UntilReestablished;
        public string CtAlwaysOnReconnecting_DisableAlwaysOn => Resources.CtAlwaysOnReconnecting_DisableAlwaysOn;
        public string NetworkSearchBar => Resources.NetworkSearchBar;

        public string EmptySearchResultsMessage => Resources.EmptySearchResultsMessage;

        public string Protocol_Default_Description => Resources.Protocol_Default_Description;
        public string Protocol_WireGuard_Description => Resources.Protocol_WireGuard_Description;
        public string Protocol_IKEv2_Description => Resources.Protocol_IKEv2_Description;
        public string Protocol_OpenVPN_Description => Resources.Protocol_OpenVPN_Description;

        public string FeedbackStarsTextDescription => Resources.FeedbackStarsText;

        /// <summary>
        /// Chooses the home-screen status text from ConnectionState; any state not listed falls
        /// back to the Disconnected text.
        /// </summary>
        public string HomeScreenConnectionStateToTextConverter
        {
            get
            {
                switch (ConnectionState)
                {
                    // The names of these strings suggest they are followed by a location in the
                    // UI, unlike the plain Disconnected text.
                    case VPNConnectionState.Connected:
                        return Resources.VPNState_ConnectedTo;
                    case VPNConnectionState.Disconnecting:
                        return Resources.VPNState_DisconnectingFrom;
                    case VPNConnectionState.Disconnected:
                        return Resources.VPNState_Disconnected;
                    case VPNConnectionState.Connecting:
                        return Resources.VPNState_ConnectingTo;
                    case VPNConnectionState.Reconnecting:
                        return Resources.VPNState_ReconnectingTo;
                    default:
                        return Resources.VPNState_Disconnected;
                }
            }
        }

        /// <summary>
        /// Gives the main button's label for the current state; while Connecting or Reconnecting
        /// the button reads Cancel, and while Disconnecting it already reads Connect.
        /// </summary>
        public string ConnectDisconnectButtonTextConverter
        {
            get
            {
                switch (ConnectionState)
                {
                    case VPNConnectionState.Connected:
                        return Resources.QuickAccess_ConnectDisconnect_Disconnect;
                    case VPNConnectionState.Disconnecting:
                        return Resources.QuickAccess_ConnectDisconnect_Connect;
                    case VPNConnectionState.Disconnected:
                        return Resources.QuickAccess_ConnectDisconnect_Connect;
                    case VPNConnectionState.Connecting:
                    case VPNConnectionState.Reconnecting:
                        return Resources.QuickAccess_ConnectDisconnect_Cancel;

                    default:
                        return Resources.QuickAccess_ConnectDisconnect_Connect;
                }
            }
        }


        /// <summary>
        /// Returns transitional status text only for Disconnecting, Connecting and Reconnecting;
        /// Connected and Disconnected give an empty string, so the status line shows nothing when
        /// the state is stable.
        /// </summary>
        public string ConnectionStatusToTextConverter
        {
            get
            {
                switch (ConnectionState)
                {
                    case VPNConnectionState.Disconnecting:
                        return Resources.QuickAccess_ConnectionStatus_Disconnecting;
                    case VPNConnectionState.Connecting:
                        return Resources.QuickAccess_ConnectionStatus_Connecting;
                    case VPNConnectionState.Reconnecting:
                        return Resources.QuickAccess_ConnectionStatus_Reconnecting;

                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Hidden, not Collapsed, is used so the element keeps its layout space while the
        /// connection is in transition and nothing shifts on screen.
        /// </summary>
        public Visibility ConnectedDisconnectedToVisibleConverter
        {
            get
            {
                switch (ConnectionState)
                {
                    case VPNConnectionState.Disconnected:
                    case VPNConnectionState.Connected:
                        return Visibility.Visible;
                    default:
                        return Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// Visible only in the Connected state; every other state, including Reconnecting, hides it
        /// while keeping its space.
        /// </summary>
        public Visibility ConnectedToVisibleConverter
        {
            get
            {
                if (ConnectionState == VPNConnectionState.Connected)
                {
                    return Visibility.Visible;
                }

                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// The culture must be set first, because every PropertyChanged raised below makes bindings
        /// re-read Resources, and those reads must see the new culture. Each name is passed as a
        /// string, so a new localized property, or a renamed one, only refreshes on a language
        /// switch if its exact name is listed here.
        /// </summary>
        public void ChangeLanguage(string cultureCode)
        {
            LanguageManager.SetThreadCulture(cultureCode);
            RaisePropertyChanged("AlwaysOnText");
            RaisePropertyChanged("SwgStatusText");
            RaisePropertyChanged("SwgTooltipText");
            RaisePropertyChanged("AlwaysOnShortText");
            RaisePropertyChanged("QuickAccessAlwaysOnText");
            RaisePropertyChanged("MainWindow_Home");
            RaisePropertyChanged("MainWindow_Networks");
            RaisePropertyChanged("MainWindow_Support");
            RaisePropertyChanged("MainWindow_Statistics");
            RaisePropertyChanged("MainWindow_Settings");
            RaisePropertyChanged("MainWindow_Quit");
            RaisePropertyChanged("VPNState_ConnectedTo");
            RaisePropertyChanged("VPNState_DisconnectingFrom");
            RaisePropertyChanged("VPNState_Disconnected");
            RaisePropertyChanged("VPNState_ConnectingTo");
            RaisePropertyChanged("VPNState_ReconnectingTo");
            RaisePropertyChanged("Confirmation_Quit");
            RaisePropertyChanged("Confirmation_SignOut");
            RaisePropertyChanged("Confirmation_Uninstall");
            RaisePropertyChanged("Confirmation_HeaderText");
            RaisePropertyChanged("Confirmation_EnterCode");
            RaisePropertyChanged("Confirmation_IncorrectCode");
            RaisePropertyChanged("Confirmation_Cancel");
            RaisePropertyChanged("Settings");
            RaisePropertyChanged("Support");
            RaisePropertyChanged("MainPage_Settings");
            RaisePropertyChanged("MainPage_SignOut");
            RaisePropertyChanged("MainPage_Quit");
            RaisePropertyChanged("HomeScreen_SplitTunnelingEnabled");
            RaisePropertyChanged("HomeScreen_PrivateDnsEnabled");
            RaisePropertyChanged("HomeScreen_DnsFilteringEnabled");
            RaisePropertyChanged("HomeScreen_ChangeNetwork");
            RaisePropertyChanged("UcConnStatus_TimeConnected");
            RaisePropertyChanged("UcConnStatus_GatewayLocation");
            RaisePropertyChanged("UcConnStatus_PublicIp");
            RaisePropertyChanged("UcConnStatus_InternalIp");
            RaisePropertyChanged("QuickAccess_ConnectionStatus_Disconnecting");
            RaisePropertyChanged("QuickAccess_ConnectionStatus_Connecting");
            RaisePropertyChanged("QuickAccess_ConnectionStatus_Reconnecting");
            RaisePropertyChanged("QuickAccess_ConnectDisconnect_Disconnect");
            RaisePropertyChanged("QuickAccess_ConnectDisconnect_Connect");
            RaisePropertyChanged("QuickAccess_ConnectDisconnect_Cancel");
            RaisePropertyChanged("QuickAccess_Network");
            RaisePropertyChanged("QuickAccess_Connected");
            RaisePropertyChanged("QuickAccess_PublicIp");
            RaisePropertyChanged("QuickAccess_TimeConnected");
            RaisePropertyChanged("QuickAccess_Title");
            RaisePropertyChanged("QuickAccess_Status_Title");
            RaisePropertyChanged("QuickAccess_SecureInternetAccess");
            RaisePropertyChanged("QuickAccess_DevicePostureCheck");
            RaisePropertyChanged("QuickAccess_SplitTunneling");
            RaisePropertyChanged("QuickAccess_DnsFiltering");
            RaisePropertyChanged("QuickAccess_TrustedNetwork");
            RaisePropertyChanged("TrustedNetworkBadgeText");
            RaisePropertyChanged("QuickAccess_PrivateNetworks");
            RaisePropertyChanged("QuickAccess_SharedNetworks");
            RaisePropertyChanged("QuickAccess_DisconnectedMessage");
            RaisePropertyChanged("QuickAccess_ResetAgent");
            RaisePropertyChanged("ConnectionButtonConnect");
            RaisePropertyChanged("ConnectionButtonDisconnect");
            RaisePropertyChanged("ConnectionStatusConnecting");
            RaisePropertyChanged("ConnectionStatusDisconnecting");
            RaisePropertyChanged("ConnectionStatusReconnecting");
            RaisePropertyChanged("NetworkFlag_SplitTunneling");
            RaisePropertyChanged("NetworkFlag_PrivateDnsEnabled");
            RaisePropertyChanged("NetworkFlag_DnsFilteringEnabled");
            RaisePropertyChanged("CtAlwaysOnReconnecting_Disconnected");
            RaisePropertyChanged("CtAlwaysOnReconnecting_AlwaysOnEnabled");
            RaisePropertyChanged("CtAlwaysOnReconnecting_UntilReestablished");
            RaisePropertyChanged("CtAlwaysOnReconnecting_DisableAlwaysOn");
            RaisePropertyChanged("Protocol_Default_Description");
            RaisePropertyChanged("Protocol_WireGuard_Description");
            RaisePropertyChanged("Protocol_IKEv2_Description");
            RaisePropertyChanged("Protocol_OpenVPN_Description");
            RaisePropertyChanged("NewVersionAvailable");
            RaisePropertyChanged("UpdateAvailableTextFormat");
            RaisePropertyChanged("UpdateNow");
            RaisePropertyChanged("NewVersionHasBeenInstalled");
            RaisePropertyChanged("NewVersionHasBeenInstalled_Message");
            RaisePropertyChanged("YouAreUsingLatestVersion");
            RaisePropertyChanged("LooksProblemConnecting");
            RaisePropertyChanged("TryReconnectIssuePeristsContact");
            RaisePropertyChanged("CheckOurHelpfulGuide");
            RaisePropertyChanged("MailTo");
            RaisePropertyChanged("ThereWasAProblemDuringLogin");
            RaisePropertyChanged("PleaseLoginAgain");
            RaisePropertyChanged("ImportantFix");
            RaisePropertyChanged("Please");
            RaisePropertyChanged("Download");
            RaisePropertyChanged("LooksProblemDisconnecting");
            RaisePropertyChanged("TryDisablingAlwaysOnVPNSettings");
            RaisePropertyChanged("LooksConnectionClosedUnexpectedly");
            RaisePropertyChanged("Or");
            RaisePropertyChanged("ContactSupport");
            RaisePropertyChanged("QuickAccess_Status_Healthy");
            RaisePropertyChanged("QuickAccess_Status_AtRisk");
            RaisePropertyChanged("QuickAccess_Status_Inactive");
            RaisePropertyChanged("QuickAccess_Status_On");
            RaisePropertyChanged("QuickAccess_Status_Off");
            // The three state converters are raised too, because their text comes from Resources
            // even though ConnectionState did not change.
            RaisePropertyChanged("ConnectDisconnectButtonTextConverter");
            RaisePropertyChanged("HomeScreenConnectionStateToTextConverter");
            RaisePropertyChanged("ConnectionStatusToTextConverter");
            RaisePropertyChanged("NetworkSearchBar");
            RaisePropertyChanged("EmptySearchResultsMessage");
            RaisePropertyChanged("FeedbackStarsTextDescription");
            // Refresh re-runs grouping, sorting and filtering on the locations view, so the group
            // headers produced by LocationHeaderConverter are requested again in the new language.
            // The null-conditional skips the call when the view has not been created yet.
            LocationsFilteredSource.View?.Refresh();
        }

        #endregion Languages

        /// <summary>
        /// Backed by the restartCommand field; assigning the same instance is ignored, so no
        /// redundant notification is raised.
        /// </summary>
        public RelayCommand SettingsFromQuickAccessCommand
        {
            get
            {
                return restartCommand;
            }
            set
            {
                if (Equals(restartCommand, value))
                {
                    return;
                }

                restartCommand = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by the activeNetworkName field; the comparison is ordinal, so only a change in
        /// the characters or their case raises PropertyChanged.
        /// </summary>
        public string PrivateIpAddress
        {
            get => activeNetworkName;
            set
            {
                if (string.Equals(activeNetworkName, value, StringComparison.Ordinal))
                {
                    return;
                }

                activeNetworkName = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by the connectCommand field, with the same equality guard as the other command
        /// properties.
        /// </summary>
        public RelayCommand SupportQuickAccessCommand
        {
            get
            {
                return connectCommand;
            }
            set
            {
                if (Equals(connectCommand, value))
                {
                    return;
                }

                connectCommand = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Derived as the negation of IsInternetAccessible, so it is true only when
        /// IsInternetAccessibleInternal is false and IsSdpRestoring is true.
        /// </summary>
        public bool AreChannelsRestoring => !IsInternetAccessible;
        /// <summary>
        /// Backed by the isQuitRequested field. The setter stores the field before calling
        /// OnSdpOrGrpcRestoringChanged, because that method reads AreChannelsRestoring and must see
        /// the new value when it decides whether to start the restart timer.
        /// </summary>
        public bool IsSdpRestoring
        {
            get { return isQuitRequested; }
            set
            {
                if (isQuitRequested == value)
                    return;

                isQuitRequested = value;
                RaisePropertyChanged(nameof(IsInternetAccessible));
                RaisePropertyChanged(nameof(AreChannelsRestoring));
                OnSdpOrGrpcRestoringChanged();
                RaisePropertyChanged(nameof(IsSdpRestoring));
            }
        }

        /// <summary>
        /// Backed by isReconnectBalloonShown; it is set true by the 30-second task in
        /// OnSdpOrGrpcRestoringChanged, so the setter can run on a thread-pool thread. It also
        /// notifies IsRestartAvailableAndResetVisible, which depends on it.
        /// </summary>
        public bool IsRestartAvailable
        {
            get
            {
                return isReconnectBalloonShown;
            }
            set
            {
                if (isReconnectBalloonShown == value) return;

                isReconnectBalloonShown = value;
                RaisePropertyChanged(nameof(IsRestartAvailableAndResetVisible));
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Both values are read from _appContext on each get; Update_SWG raises their change
        /// notifications when the context changes.
        /// </summary>
        public bool IsSWGEnabled => _appContext.IsSwgEnabled;

        public bool IsSWGError => _appContext.IsAutoConnectEnabled;

        /// <summary>
        /// Backed by the connectDisconnectCommand field; it only notifies when a different instance
        /// is assigned.
        /// </summary>
        public RelayCommand SettingsQuickAccessCommand
        {
            get
            {
                return connectDisconnectCommand;
            }
            set
            {
                if (Equals(connectDisconnectCommand, value))
                {
                    return;
                }

                connectDisconnectCommand = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Holds the value as a plain string in _preSharedKey; ordinal comparison means only an
        /// exact character change raises PropertyChanged.
        /// </summary>
        public string PreSharedKey
        {
            get
            {
                return _preSharedKey;
            }
            set
            {
                if (string.Equals(_preSharedKey, value, StringComparison.Ordinal))
                {
                    return;
                }

                _preSharedKey = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True only when the current profile has DisableSignOut set and the login state is either
        /// null or has a login type other than Mfa. The login state is fetched by running
        /// GetLoginStatusAsync on the thread pool and blocking on Result, so each read waits for
        /// that call. When the profile check is false, the &amp;&amp; chain stops first and no
        /// status call is made.
        /// </summary>
        private bool DisableSignOut => CurrentProfile?.DisableSignOut == true
                                && Task.Run(() => GetLoginStatusAsync()).Result is var loginState
                                && (loginState == null || loginState.LoginType != LoginType.Mfa);

        /// <summary>
        /// Restarts the restart-availability timer on each restoring change: any pending wait is
        /// cancelled and IsRestartAvailable is cleared before a new wait can begin. When channels
        /// are restoring, a new 30-second delay is started with its own token; if that token is
        /// cancelled by a later call, Task.Delay throws and the line that sets IsRestartAvailable
        /// is never reached.
        /// </summary>
        public void OnSdpOrGrpcRestoringChanged()
        {
            restartCheckCts?.Cancel();
            IsRestartAvailable = false;
            RaisePropertyChanged(nameof(IsRestartAvailableAndResetVisible));

            if (AreChannelsRestoring)
            {
                var cts = new CancellationTokenSource();
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), cts.Token);
                    IsRestartAvailable = true;
                }, cts.Token);
                // The new source is stored so the next call can cancel this wait; when not
                // restoring the reference is cleared, so no stale timer remains to cancel.
                restartCheckCts = cts;
            }
            else
            {
                restartCheckCts = null;
            }

            // Command CanExecute states are refreshed on the main thread, because this method is
            // reached from property setters that may run on other threads.
            CallOnMainThread(RefreshCommandStates);
        }

        /// <summary>
        /// The command is created lazily on first read. Because the setter compares against this
        /// getter, the comparison can create the default command before the new value replaces it.
        /// </summary>
        public RelayCommand<int> CmdConnectionFeedbackStars
        {
            get
            {
                return _cmdConnectionFeedbackStars ?? (_cmdConnectionFeedbackStars = new RelayCommand<int>(CmdConnectionFeedbackStars_Execute, false));
            }
            set
            {
                if (Equals(CmdConnectionFeedbackStars, value))
                {
                    return;
                }

                _cmdConnectionFeedbackStars = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Records the rating and then starts at most one hide task. While
        /// IsFeedbackVisibleChanging is true, further clicks still update FeedbackNumberOfStars but
        /// do not queue another HideFeedbackAfterDelay. For example, a click on 4 followed quickly
        /// by a click on 5 leaves 5 stars and a single pending hide.
        /// </summary>
        private void CmdConnectionFeedbackStars_Execute(int feedbackStars)
        {
            SubmitFeedback(feedbackStars);
            FeedbackNumberOfStars = feedbackStars;

            if (IsFeedbackVisibleChanging)
            {
                return;
            }

            IsFeedbackVisibleChanging = true;
            Task.Run(HideFeedbackAfterDelay);
        }

        private void SubmitFeedback(int feedbackStars)
        {

        }

        /// <summary>
        /// Stored in connectionFeedbackStars; setting the same star count raises nothing.
        /// </summary>
        public int FeedbackNumberOfStars
        {
            get
            {
                return connectionFeedbackStars;
            }
            set
            {
                if (connectionFeedbackStars == value)
                {
                    return;
                }

                connectionFeedbackStars = value;
                RaisePropertyChanged();
            }
        }


        /// <summary>
        /// Backed by isAutoConnectEnabled, and it acts as the guard flag for
        /// CmdConnectionFeedbackStars_Execute. The setter also notifies CmdConnectionFeedbackStars
        /// so bindings on the command re-read it while the hide is pending.
        /// </summary>
        public bool IsFeedbackVisibleChanging
        {
            get
            {
                return isAutoConnectEnabled;
            }
            set
            {
                if (isAutoConnectEnabled == value)
                {
                    return;
                }

                isAutoConnectEnabled = value;
                RaisePropertyChanged(nameof(CmdConnectionFeedbackStars));
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by isTrustedNetworkAllowed; it only raises a change when the value actually
        /// flips.
        /// </summary>
        public bool IsFeedbackVisible
        {
            get
            {
                return isTrustedNetworkAllowed;
            }
            set
            {
                if (isTrustedNetworkAllowed == value)
                {
                    return;
                }

                isTrustedNetworkAllowed = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by currentNetworkName, with an ordinal string guard against repeated
        /// notifications.
        /// </summary>
        public string UserAndVersion
        {
            get => currentNetworkName;
            set
            {
                if (string.Equals(currentNetworkName, value, StringComparison.Ordinal))
                {
                    return;
                }

                currentNetworkName = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by isNetworkSwitching; notifies only on an actual change.
        /// </summary>
        public bool IsEnterprisePlan
        {
            get
            {
                return isNetworkSwitching;
            }
            set
            {
                if (isNetworkSwitching == value)
                {
                    return;
                }

                isNetworkSwitching = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by isAlwaysOnChanged; it is assigned from outside rather than computed from
        /// LocationsVm.
        /// </summary>
        public bool IsNetworkListEmpty
        {
            get
            {
                return isAlwaysOnChanged;
            }
            set
            {
                if (isAlwaysOnChanged == value)
                {
                    return;
                }

                isAlwaysOnChanged = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by selectedLocation. Changing the selection also notifies every property derived
        /// from it, such as split-tunneling, DNS and kill-switch overlay state, so they are re-read
        /// for the new location.
        /// </summary>
        public LocationVm SelectedConfiguration
        {
            get => selectedLocation;
            set
            {
                if (Equals(selectedLocation, value))
                {
                    return;
                }

                selectedLocation = value;
                RaisePropertyChanged(nameof(IsKillSwitchOverlayVisible));
                RaisePropertyChanged(nameof(ResolvedSplitTunnelingConfig));
                RaisePropertyChanged(nameof(SplitTunnelingEnabledOnSelectedLocation));
                RaisePropertyChanged(nameof(TunnelSplitMode));
                RaisePropertyChanged(nameof(DnsFilteringEnabledOnSelectedLocation));
                RaisePropertyChanged(nameof(PrivateDnsEnabledOnSelectedLocation));
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by isLocationsLoading; it notifies only when the value changes.
        /// </summary>
        public bool SdpClosedByAirplaneMode
        {
            get
            {
                return isLocationsLoading;
            }
            set
            {
                if (isLocationsLoading == value)
                {
                    return;
                }

                isLocationsLoading = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by isSearchActive; it notifies only when the value changes.
        /// </summary>
        public bool IsAirplaneModeEnabled
        {
            get
            {
                return isSearchActive;
            }
            set
            {
                if (isSearchActive == value)
                {
                    return;
                }

                isSearchActive = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Nullable: null means no result is available yet. UpdateDpc raises the change for this
        /// value and for DpcCheckPerformedForUser.
        /// </summary>
        public bool? DpcCheckSucceeded => _appContext.DpcCheckSucceeded;

        public bool DpcCheckPerformedForUser => _appContext.DpcCheckPerformedForUser;

        /// <summary>
        /// Reports the internet as accessible unless SDP is restoring and the internal flag is
        /// false. For example, internal false with restoring true gives false (channels restoring),
        /// while internal false with restoring false gives true.
        /// </summary>
        public bool IsInternetAccessible => IsInternetAccessibleInternal || !IsSdpRestoring;

        /// <summary>
        /// The setter notifies both derived properties and asks the Connect command to re-query
        /// CanExecute, since connecting depends on accessibility. It does not call
        /// OnSdpOrGrpcRestoringChanged, so the restart timer only reacts to IsSdpRestoring.
        /// </summary>
        public bool IsInternetAccessibleInternal
        {
            get
            {
                return _isInternetAccessibleInternal;
            }
            set
            {
                if (_isInternetAccessibleInternal == value)
                {
                    return;
                }

                _isInternetAccessibleInternal = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsInternetAccessible));
                RaisePropertyChanged(nameof(AreChannelsRestoring));
                Connect?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Backed by isSubscriptionActive; it notifies only when the value changes.
        /// </summary>
        public bool IsQuickAccess
        {
            get => isSubscriptionActive;
            set
            {
                if (isSubscriptionActive == value)
                {
                    return;
                }

                isSubscriptionActive = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// DpcCheckSucceeded != false lets both null (no result yet) and true through, so the
        /// section is hidden only after a failed check. It also needs at least one private
        /// location; for example, null with one private location gives true.
        /// </summary>
        public bool QuickAccessPrivateNetworksVisible
        {
            get
            {
                return DpcCheckSucceeded != false && LocationsVm.Any(l => l.IsPrivateLocation);
            }
        }

        /// <summary>
        /// Same rule as the private section, but it needs at least one location that is not
        /// private.
        /// </summary>
        public bool QuickAccessPublicNetworksVisible
        {
            get
            {
                return DpcCheckSucceeded != false && LocationsVm.Any(l => !l.IsPrivateLocation);
            }
        }

        /// <summary>
        /// The handler moves from the old collection to the new one, so only the current
        /// collection's changes trigger quick-access updates. The filter-source refresh is posted
        /// through BeginInvoke, so it runs on the dispatcher after this setter returns, not inline.
        /// </summary>
        public ObservableCollection<LocationVm> LocationsVm
        {
            get => _locationsVm;
            protected set
            {
                if (Equals(LocationsVm, value))
                {
                    return;
                }

                if (_locationsVm != null)
                {
                    _locationsVm.CollectionChanged -= _locationsVm_CollectionChanged;
                }

                _locationsVm = value;

                if (_locationsVm != null)
                {
                    _locationsVm.CollectionChanged += _locationsVm_CollectionChanged;
                }

                _applicationDispatcher.BeginInvoke(new Action(RefreshLocationsFilterSource));

                RaisePropertyChanged(nameof(QuickAccessPrivateNetworksVisible));
                RaisePropertyChanged(nameof(QuickAccessPublicNetworksVisible));
                RaisePropertyChanged(nameof(AutoLocation));
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// These two values come from _appContext and have no setters here, so this method is how
        /// bindings learn that the check result changed.
        /// </summary>
        public void UpdateDpc()
        {
            RaisePropertyChanged(nameof(DpcCheckPerformedForUser));
            RaisePropertyChanged(nameof(DpcCheckSucceeded));
        }

        /// <summary>
        /// The tooltip is rebuilt only when a user is signed in and disconnected; in other states
        /// it is left as it is.
        /// </summary>
        public void Update_SWG()
        {
            Logger.Trace($"Update_SWG({IsSWGEnabled})");

            RaisePropertyChanged(nameof(IsSWGEnabled));
            RaisePropertyChanged(nameof(IsSWGError));
            if(_appContext.IsUserSignedIn && ConnectionState == VPNConnectionState.Disconnected)
            {
               TaskbarIconTooltip = GetDisconnectedTaskbarIconTooltip();
            }
        }

        /// <summary>
        /// When SWG is enabled the suffix is the SecureInternetAccess text in parentheses,
        /// otherwise it is the plain disconnected text. For example, "&lt;short name&gt;
        /// (&lt;SecureInternetAccess text&gt;)" with SWG on.
        /// </summary>
        private string GetDisconnectedTaskbarIconTooltip()
        {
            string disconnectedPostfix = IsSWGEnabled ? "(" + Resources.SecureInternetAccess + ")" : Resources.TaskbarIcon_Disconnected;
            return _skinManager.AppDispNameShort + " " + disconnectedPostfix;
        }

        /// <summary>
        /// Each collection change queues one UpdateLocationsAndQuickAccess call on the application
        /// dispatcher; the calls are not merged, so a burst of adds queues several updates.
        /// </summary>
        void _locationsVm_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _applicationDispatcher.BeginInvoke(new Action(UpdateLocationsAndQuickAccess));
        }

        /// <summary>
        /// Builds the view over the collection held in _locationsVm at the time of the call. Every
        /// sort is inserted at index 0, so the last one inserted becomes the primary key: after the
        /// three inserts the order is Group.Order, then ListItemOrder, then ListItemName, all
        /// ascending.
        /// </summary>
        protected CollectionViewSource Init_LocationsFilteredSource()
        {
            var cv = new CollectionViewSource { Source = _locationsVm };
            cv.GroupDescriptions.Add(new PropertyGroupDescription
            {
                PropertyName = nameof(LocationVm.Group),
                Converter = new global::App.Locations.LocationHeaderConverter()
            });
            cv.SortDescriptions.Insert(0, new System.ComponentModel.SortDescription("ListItemName", System.ComponentModel.ListSortDirection.Ascending));
            cv.SortDescriptions.Insert(0, new System.ComponentModel.SortDescription("ListItemOrder", System.ComponentModel.ListSortDirection.Ascending));
            cv.SortDescriptions.Insert(0, new System.ComponentModel.SortDescription($"{nameof(LocationVm.Group)}.Order", System.ComponentModel.ListSortDirection.Ascending));

            // Filtering is applied through Cv_Filter, which reads LocationsFilterText each time
            // the view is refreshed.
            cv.Filter += Cv_Filter;
            return cv;
        }

        /// <summary>
        /// A null, empty or whitespace filter accepts every item. Otherwise the item's Name is read
        /// dynamically; if the item has no readable Name, the exception is swallowed and the name
        /// stays empty, so the item is rejected by any non-blank filter.
        /// </summary>
        private void Cv_Filter(object sender, FilterEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(LocationsFilterText))
            {
                e.Accepted = true;
            }
            else
            {
                var locationName = "";
                try
                {
                    string name = ((dynamic)e.Item).Name;
                    locationName = name ?? "";
                }
                catch { }
                // The match is a case-insensitive substring test with the filter trimmed. For
                // example, the filter " Ber " becomes "ber", and "Berlin" lowercases to "berlin",
                // so it is accepted.
                if (locationName.ToLower().Contains(LocationsFilterText.Trim().ToLower()))
                    e.Accepted = true;
                else
                    e.Accepted = false;
            }
        }

        /// <summary>
        /// Backed by locationsViewSource; bindings use its View, and ChangeLanguage refreshes that
        /// view.
        /// </summary>
        public CollectionViewSource LocationsFilteredSource
        {
            get
            {
                return locationsViewSource;
            }
            set
            {
                if (Equals(locationsViewSource, value))
                {
                    return;
                }

                locationsViewSource = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Backed by filteredLocations; replacing it also notifies QuickAccessLocationsVisible,
        /// which is derived from its contents.
        /// </summary>
        public ObservableCollection<LocationVm> QuickAccessLocations
        {
            get => filteredLocations;
            private set
            {
                if (Equals(QuickAccessLocations, value))
                {
                    return;
                }

                filteredLocations = value;
                RaisePropertyChanged(nameof(QuickAccessLocationsVisible));
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True when the collection has at least one item; adding items to the same instance does
        /// not raise this property by itself.
        /// </summary>
        public bool QuickAccessLocationsVisible => QuickAccessLocations.Any();

        /// <summary>
        /// True in every connection state except Disconnected, including the transitional states.
        /// </summary>
        public bool QuickAccessNetworksVisible => ConnectionState != VPNConnectionState.Disconnected;

        /// <summary>
        /// Backed by favoriteLocations, and only settable from inside this class; assigning the
        /// same instance raises nothing.
        /// </summary>
        public ObservableCollection<LocationVm> LastConnectedLocations
        {
            get => favoriteLocations;
            private set
            {
                if (Equals(LastConnectedLocations, value))
                {
                    return;
                }

                favoriteLocations = value;
                RaisePropertyChanged();
            }
        }
	}
}
