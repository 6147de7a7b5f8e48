/*
 * Backs the settings window. It loads the user profile, the background service's answers and the
 * autorun state into bindable properties, and writes them back when the user applies changes.
 * SetState fills the properties, and a semaphore keeps it to one run at a time. ApplyChangesImpl
 * copies the properties into CurrentProfile, saves the settings cache, pushes the profile update
 * and sends the settings-changed message. Trusted Wi-Fi handling polls the current SSID every two
 * seconds while ShouldUpdateCurrentSSID holds, and keeps IsCurrentWifiTrusted in step with
 * WhitelistedSSIDs. Restricted-network state moves the selection to OpenVPN and posts a top
 * notification on the main page view model.
 */
namespace DorlaTor.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using global::DorlaTor.Core.Ipc.Model;
    using global::DorlaTor.Core.WebApiInterface;
    using global::DorlaTor.Core.Ipc.Service;
    using global::DorlaTor.Core.InterProcCommunication;
    using global::DorlaTor.Core.NamedPipesIpc;
    using global::DorlaTor.Core.Commands.Models;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using global::DorlaTor.Core;
    using global::DorlaTor.Core.EventReporter;
    using global::DorlaTor.Core.Misc;
    using global::DorlaTor.Contracts;
    using global::DorlaTor.Languages;
    using global::DorlaTor.SkinManagement;
    using global::DorlaTor.ViewModel.DependenciesManagers;
    using global::DorlaTor.ViewModel.ExternalModulesWrappers;
    using global::DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;
    using global::DorlaTor.WpfExtensions;
    using AppHostContracts;
    using BrowserLauncher;
    using DeviceContracts;
    using Info;
    using ProtocolViewModels;
    using DorlaTor.Messages;
    // The settings-applied message is the one MainPageVm listens for.
    using CloseSettingWinMessage = DorlaTor.Messages.UserSettingsChangedMessage;
    using Reporting;
    using SettingsCache;
    using NLog;

    /// <summary>
    /// Almost every setter here sets IsChanged, and IsChanged re-evaluates the ApplyChanges command
    /// through OnIsChangedChanged. So loading values in SetState also marks the page as changed
    /// whenever a loaded value differs from the current one.
    /// </summary>
    public class SettingsPageVm : ViewModelBase
    {
        /// <summary>
        /// Only ResctrictionEnabled, together with the OpenVPN entry being selected, makes
        /// IsRestrictedConnection true. Error only chooses the alert form of the top notification
        /// in UpdateTopNotification.
        /// </summary>
        public enum RestrictedConnectionStates
        {
            ResctrictionEnabled,
            ResctrictionDisabled,
            Error
        }
        
        public RestrictedConnectionStates RestrictedConnectionState
        {
            get => _restrictedConnectionState;
            // A real change recomputes IsRestrictedConnection. It then refreshes ChangeProtocol,
            // because that command's predicate reads IsRestrictedConnection. The null-conditional
            // call skips the refresh while the command has not been created yet.
            set
            {
                if (_restrictedConnectionState != value)
                {
                    _restrictedConnectionState = value;
                    IsChanged = true;
                    RaisePropertyChanged(nameof(RestrictedConnectionState));
                    UpdateIsRestrictedConnection();
                    
                    // Update command can execute
                    ChangeProtocol?.RaiseCanExecuteChanged();
                }
            }
        }
        
        /// <summary>
        /// Changes the application language and updates all localized strings
        /// </summary>
        public void ChangeLanguage(string cultureCode)
        {
            // Call the static LanguageManager method to change the thread culture
            LanguageManager.SetThreadCulture(cultureCode);
            // Each localized wrapper below reads Resources at call time, so raising its name makes
            // bindings re-read the text in the new thread culture. Any new wrapper property needs
            // its own line here, or it keeps showing the old language until the page is rebuilt.
            RaisePropertyChanged(nameof(SettingsGeneral_ConnectOnLaunch));
            RaisePropertyChanged(nameof(SettingsGeneral_EnableNotifications));
            RaisePropertyChanged(nameof(SettingsGeneral_EnableNotificationsTooltip));
            RaisePropertyChanged(nameof(SettingsGeneral_CheckForUpdates));
            RaisePropertyChanged(nameof(SettingsGeneral_AutomaticUpdates));
            RaisePropertyChanged(nameof(SettingsGeneral_ExtensiveLogsCollection));
            RaisePropertyChanged(nameof(SettingsGeneral_UseVpnInterfaceDns));
            RaisePropertyChanged(nameof(SettingsGeneral_SecurityEventsNotifications));
            RaisePropertyChanged(nameof(SettingsGeneral_SecurityEventsNotificationsTooltip));
            RaisePropertyChanged(nameof(ConnectOnLaunchTooltipText));
            RaisePropertyChanged(nameof(AutomaticUpdateTooltipText));
            RaisePropertyChanged(nameof(ExtensiveLogsCollectionTooltipText));
            RaisePropertyChanged(nameof(Settings_SetByAdmin));
            RaisePropertyChanged(nameof(Settings_SetByAdminTooltip));
            RaisePropertyChanged(nameof(Settings_ManagedByAdmin));
            RaisePropertyChanged(nameof(Settings_AlwaysOnVPN));
            RaisePropertyChanged(nameof(Settings_AlwaysOnVPNTooltip));
            RaisePropertyChanged(nameof(Settings_AutoWiFiSecurity));
            RaisePropertyChanged(nameof(Settings_AutoWiFiSecurityTooltip));
            RaisePropertyChanged(nameof(Settings_Select));
            RaisePropertyChanged(nameof(Settings_Selected));
            RaisePropertyChanged(nameof(Settings_AlternateRoute));
            RaisePropertyChanged(nameof(SettingsScreen_Title));
            RaisePropertyChanged(nameof(SettingsScreen_TabGeneral));
            RaisePropertyChanged(nameof(SettingsScreen_TabNetwork));
            RaisePropertyChanged(nameof(SettingsScreen_TabProtocols));
            RaisePropertyChanged(nameof(LanguagePreferences));
            RaisePropertyChanged(nameof(SettingsNetwork_AlwaysOnVPN));
            RaisePropertyChanged(nameof(SettingsNetwork_AlwaysOnVPN_Description));
            RaisePropertyChanged(nameof(SettingsNetwork_AutoWiFiSecurity));
            RaisePropertyChanged(nameof(SettingsNetwork_AutoWiFiSecurity_Description));
            RaisePropertyChanged(nameof(SettingsNetwork_TrustedWiFiNetworks));
            RaisePropertyChanged(nameof(SettingsNetwork_TrustedWiFiNetworks_Description));
            RaisePropertyChanged(nameof(LimitedNetworkModeEnabled));
            RaisePropertyChanged(nameof(LimitedNetworkModeMessage));
            RaisePropertyChanged(nameof(LimitedNetworkConnectionFailed));
            RaisePropertyChanged(nameof(LimitedNetworkConnectionFailedMessage));
            RaisePropertyChanged(nameof(AddToTrusted));
            RaisePropertyChanged(nameof(RemoveFromTrusted));
            RaisePropertyChanged(nameof(CurrentWifiNetworkList));
            RaisePropertyChanged(nameof(TrustedWifiNetworksList));

            // Protocol entries hold their own localized texts, so they receive the culture code
            // directly rather than a property notification.
            foreach (var protocol in SupportedProtocols)
            {
                protocol.SetLanguage(cultureCode);
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One-slot semaphore taken by SetState. Init starts SetState and callers can start it
        /// again, so overlapping runs would otherwise interleave their awaits and mix old and new
        /// values.
        /// </summary>
        private readonly SemaphoreSlim        _setStateLock = new SemaphoreSlim(1, 1);
        private          IApplicationWrapper  _application;
        private          IApplicationDispatcherWrapper _applicationDispatcher;
        private          IDorlaTorAppWrapper  _dorlaTorApp;
        /// <summary>
        /// Source of the UserProfile that CurrentProfile reads, and of the MainPageVm used for top
        /// notifications and upgrade prompts.
        /// </summary>
        private          IVpnService          _appContext;
        private          ISkinManager         _skinManager;
        private          IAppServices         _applicationServices;
        private          IAppContext          _applicationInfo;
        /// <summary>
        /// Polled by the loop in Init; the result of its GetDeviceIdAsync becomes CurrentSSID.
        /// </summary>
        private          IDeviceInfoProvider  _wifiListener;
        private          IAppCommandsWrapper  _appCommands;

        public static int SETTINGS_GENERAL  = 0;
        public static int SETTINGS_NETWORK  = 1;
        public static int SETTINGS_PROTOCOL = 2;

        private readonly object                    _trustedWifiNetworksEnabledLock = new object();
        private          RestrictedConnectionStates _restrictedConnectionState = RestrictedConnectionStates.ResctrictionDisabled;
        /// <summary>
        /// A position in SupportedProtocols, not a ProtocolType value; ApplyChangesImpl indexes the
        /// list with it directly.
        /// </summary>
        private          int                       _selectedIndex;
        private          bool                      _isRestrictedConnection;
        public bool IsRestrictedConnection
        {
            get => _isRestrictedConnection;
            private set
            {
                // The backing field is stored before anything else runs. The re-entrant calls
                // below then see the new value, and the equality guard stops the recursion.
                if (_isRestrictedConnection != value)
                {
                    _isRestrictedConnection = value;
                    IsChanged = true;
                    RaisePropertyChanged(nameof(IsRestrictedConnection));

                    // When leaving restricted mode, the selection goes back to the profile's saved
                    // protocol. If that protocol is not in the list, the first entry is selected.
                    if (!value && CurrentProfile != null)
                    {
                        // With the list Auto, WireGuard, OpenVPN, a WireGuard profile gives index
                        // 1. A type outside the list gives -1 and falls back to 0, the Auto entry.
                        var profileIndex = IndexOfProtocol(CurrentProfile.ProtocolType);
                        // Assigning SelectedIndex calls UpdateIsRestrictedConnection again.
                        // Because _isRestrictedConnection is already updated, that call only
                        // changes the property if the new index changes the computed result.
                        SelectedIndex = profileIndex >= 0 ? profileIndex : 0;
                    }

                    // Routes the notification update through the dispatcher, whichever thread set
                    // the property.
                    CallOnMainThread(UpdateTopNotification);
                }
            }
        }
        
        /// <summary>
        /// Read through _appContext on every access rather than cached, so a replaced profile
        /// object is picked up at once.
        /// </summary>
        private UserProfile CurrentProfile => _appContext.UserProfile;

        private string                            _currentSSID;

        public string CurrentSSID
        {
            get => _currentSSID;
            set
            {
                // Ordinal comparison, so a difference only in letter case counts as a new SSID and
                // triggers a new trust check.
                if (!string.Equals(_currentSSID, value, StringComparison.Ordinal))
                {
                    _currentSSID = value;
                    IsChanged = true;
                    RaisePropertyChanged(nameof(CurrentSSID));           
                    // Every real change, including ones made by the polling task in Init,
                    // recomputes IsCurrentWifiTrusted against WhitelistedSSIDs.
                    CheckCurrentSsidTrusted();                        
                }
            }
        }
        
        private int _settingsSelectedIndex;
        public int SettingsSelectedIndex
        {
            get => _settingsSelectedIndex;
            set
            {
                if (_settingsSelectedIndex == value)
                    return;
                _settingsSelectedIndex = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(SettingsSelectedIndex));
            }
        }
        
        private bool _changeNotifyOnVpnStateLocked;
        /// <summary>
        /// This flag and the other *Locked flags below are filled in SetStateImpl from the Enforced
        /// part of the matching profile setting.
        /// </summary>
        public bool ChangeNotifyOnVPNStateLocked
        {
            get => _changeNotifyOnVpnStateLocked;
            set
            {
                if (_changeNotifyOnVpnStateLocked == value)
                    return;
                _changeNotifyOnVpnStateLocked = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(ChangeNotifyOnVPNStateLocked));
            }
        }
        
        private bool _securityNotificationsLocked;
        public bool SecurityNotificationsLocked
        {
            get => _securityNotificationsLocked;
            set
            {
                if (_securityNotificationsLocked == value)
                    return;
                _securityNotificationsLocked = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(SecurityNotificationsLocked));
            }
        }

        private bool _changeAlwaysOnLocked;
        public bool ChangeAlwaysOnLocked
        {
            get => _changeAlwaysOnLocked;
            set
            {
                if (_changeAlwaysOnLocked == value)
                    return;
                _changeAlwaysOnLocked = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(ChangeAlwaysOnLocked));
            }
        }

        private bool _enableAutoWifiSecLocked;
        public bool EnableAutoWifiSecLocked
        {
            get => _enableAutoWifiSecLocked;
            set
            {
                if (_enableAutoWifiSecLocked == value)
                    return;
                _enableAutoWifiSecLocked = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(EnableAutoWifiSecLocked));
            }
        }

        private bool _changeAutomaticUpdatesLocked;
        public bool ChangeAutomaticUpdatesLocked
        {
            get => _changeAutomaticUpdatesLocked;
            set
            {
                if (_changeAutomaticUpdatesLocked == value)
                    return;
                _changeAutomaticUpdatesLocked = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(ChangeAutomaticUpdatesLocked));
            }
        }

        private bool _changeTrustedWifiNetworksLocked;
        public bool ChangeTrustedWiFiNetworksLocked
        {
            get => _changeTrustedWifiNetworksLocked;
            set
            {
                if (_changeTrustedWifiNetworksLocked == value)
                    return;
                _changeTrustedWifiNetworksLocked = value;
                IsChanged = true;
                // TrustedWifiNetworksVisibiltyEnabled is raised as well, because its getter
                // branches on this lock.
                RaisePropertyChanged(nameof(TrustedWifiNetworksVisibiltyEnabled));
                RaisePropertyChanged(nameof(ChangeTrustedWiFiNetworksLocked));
            }
        }
        
        private bool _isChanged;
        /// <summary>
        /// Only ApplyChanges reads this flag, as its CanExecute predicate.
        /// </summary>
        public bool IsChanged
        {
            get => _isChanged;
            set
            {
                if (_isChanged == value)
                    return;
                _isChanged = value;
                // OnIsChangedChanged runs before the property notification, so the command's
                // enabled state is refreshed first.
                OnIsChangedChanged();
                RaisePropertyChanged(nameof(IsChanged));
            }
        }
        
        private bool _closeRequested;
        /// <summary>
        /// Reset to false at the start of SetStateImpl and set to true at the end of
        /// ApplyChangesImpl.
        /// </summary>
        public bool CloseRequested
        {
            get => _closeRequested;
            set
            {
                if (_closeRequested == value)
                    return;
                _closeRequested = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CloseRequested));
            }
        }

        private bool _autoWifiSecEnabled;
        public bool AutoWifiSecEnabled
        {
            // The getter ORs the stored choice with AlwaysOnEnabled, but the setter compares the
            // backing field. For example, with AlwaysOn on and the field false, the getter returns
            // true, and setting false is a no-op that raises nothing. ApplyChangesImpl saves the
            // field, so a value forced by AlwaysOn is not persisted.
            get => _autoWifiSecEnabled || AlwaysOnEnabled;
            set
            {
                if (_autoWifiSecEnabled == value)
                    return;
                _autoWifiSecEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(TrustedWifiNetworksVisibiltyEnabled));
                RaisePropertyChanged(nameof(AutoWifiSecEnabled));
            }
        }

        private bool _trustedWifiNetworksToggleEnabled;
        public bool TrustedWifiNetworksToggleEnabled
        {
            get => _trustedWifiNetworksToggleEnabled;
            set
            {
                if (_trustedWifiNetworksToggleEnabled == value)
                    return;
                _trustedWifiNetworksToggleEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(TrustedWifiNetworksVisibiltyEnabled));
                RaisePropertyChanged(nameof(TrustedWifiNetworksToggleEnabled));
            }
        }

        public bool TrustedWifiNetworksVisibiltyEnabled
        {
            // Example cases: auto Wi-Fi security off gives false. Locked with a profile list of
            // one network gives true, and locked with an empty or null list gives false. Unlocked
            // gives the toggle's value.
            get
            {
                if (!AutoWifiSecEnabled)
                    return false;

                if (ChangeTrustedWiFiNetworksLocked)
                    return CurrentProfile.TrustedWifiNetworks != null && CurrentProfile.TrustedWifiNetworks.Count > 0;

                return TrustedWifiNetworksToggleEnabled;
            }
        }

        private bool _autoStartEnabled;
        public bool AutoStartEnabled
        {
            // Same OR pattern as AutoWifiSecEnabled: AlwaysOn reports autostart as on without
            // changing the stored choice.
            get => _autoStartEnabled || AlwaysOnEnabled;
            set
            {
                if (_autoStartEnabled == value)
                    return;
                _autoStartEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(AutoStartEnabled));
            }
        }

        private bool _alwaysOnEnabled;
        public bool AlwaysOnEnabled
        {
            get => _alwaysOnEnabled;
            set
            {
                if (_alwaysOnEnabled == value)
                    return;
                // Raises the three properties whose getters OR with this flag, so their bindings
                // refresh along with it.
                _alwaysOnEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(AutoWifiSecEnabled));
                RaisePropertyChanged(nameof(TrustedWifiNetworksVisibiltyEnabled));
                RaisePropertyChanged(nameof(AutoStartEnabled));
                RaisePropertyChanged(nameof(ConnectOnLaunch));
                RaisePropertyChanged(nameof(AlwaysOnEnabled));
            }
        }

        private bool _isWinServiceAcessible;
        /// <summary>
        /// Set from ServiceConfigSvc.IsReachable in SetStateImpl. It decides whether DNS leak fix,
        /// trusted SSIDs, AlwaysOn and log collection are read from the service or from the cached
        /// profile.
        /// </summary>
        public bool IsWinServiceAcessible
        {
            get => _isWinServiceAcessible;

            set
            {
                if (_isWinServiceAcessible == value)
                    return;
                _isWinServiceAcessible = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(IsWinServiceAcessible));
            }
        }

        private bool _notifyOnVpnStateChange;
        public bool NotifyOnVPNStateChange
        {
            get => _notifyOnVpnStateChange;

            set
            {
                if (_notifyOnVpnStateChange == value)
                    return;
                _notifyOnVpnStateChange = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(NotifyOnVPNStateChange));
            }
        }
        private bool _securityNotificationsEnabled;
        public bool SecurityNotificationsEnabled
        {
            get => _securityNotificationsEnabled;
            set
            {
                if (_securityNotificationsEnabled == value)
                    return;
                _securityNotificationsEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(SecurityNotificationsEnabled));
            }
        }
        
        private bool _automaticUpdates;
        public bool AutomaticUpdates
        {
            get => _automaticUpdates;
            set
            {
                if (_automaticUpdates == value)
                    return;
                _automaticUpdates = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(AutomaticUpdates));
            }
        }

        /// <summary>
        /// Must stay within 0..Count-1 of SupportedProtocols, because ApplyChangesImpl indexes the
        /// list with it.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;
                    IsChanged = true;
                    RaisePropertyChanged(nameof(SelectedIndex));
                    // Recomputes the restricted flag, which depends on whether the OpenVPN entry
                    // is now selected.
                    UpdateIsRestrictedConnection();
                }
            }
        }

        public string AppDispNameShort => _skinManager.AppDispNameShort;

        private readonly string                                       _currentVersion;
        public           string                                       CurrentVersion => _currentVersion;
        /// <summary>
        /// Built once in the constructor with the fixed order Auto, WireGuard, OpenVPN.
        /// IndexOfProtocol, SelectedIndex and ChangeProtocol all depend on that order.
        /// </summary>
        private readonly ObservableCollection<ProtocolViewModel>      _supportedProtocols;
        public           ObservableCollection<ProtocolViewModel>      SupportedProtocols => _supportedProtocols;
        private readonly ObservableCollection<Ssid>                   _whitelistedSsids;
        public           ObservableCollection<Ssid>                   WhitelistedSSIDs => _whitelistedSsids;

        private RelayCommand _applyChanges;
        /// <summary>
        /// Each command property is assigned once, in Init. Its setter also sets IsChanged, so
        /// constructing the commands already marks the page as changed.
        /// </summary>
        public RelayCommand ApplyChanges
        {
            get => _applyChanges;
            private set
            {
                if (Equals(_applyChanges, value))
                {
                    return;
                }

                // The field is stored before IsChanged is set. The first change of IsChanged calls
                // OnIsChangedChanged, which dereferences ApplyChanges.
                _applyChanges = value;
                IsChanged = true;
                RaisePropertyChanged("ApplyChanges");
            }
        }

        private RelayCommand _openKnowledgeBase;
        public RelayCommand OpenKnowledgeBase
        {
            get => _openKnowledgeBase;
            private set
            {
                if (Equals(_openKnowledgeBase, value))
                {
                    return;
                }

                _openKnowledgeBase = value;
                IsChanged = true;
                RaisePropertyChanged("OpenKnowledgeBase");
            }
        }

        private RelayCommand _openSupportTicket;
        public RelayCommand OpenSupportTicket
        {
            get => _openSupportTicket;
            private set
            {
                if (Equals(_openSupportTicket, value))
                {
                    return;
                }

                _openSupportTicket = value;
                IsChanged = true;
                RaisePropertyChanged("OpenSupportTicket");
            }
        }

        private RelayCommand _performSpeedTest;
        public RelayCommand PerformSpeedTest
        {
            get => _performSpeedTest;
            private set
            {
                if (Equals(_performSpeedTest, value))
                {
                    return;
                }

                _performSpeedTest = value;
                IsChanged = true;
                RaisePropertyChanged("PerformSpeedTest");
            }
        }

        private string _downloadNewVersionText;
        /// <summary>
        /// Filled by SetDownloadButtonText with either the latest server version or the running
        /// version.
        /// </summary>
        public  string DownloadNewVersionText
        {
            get => _downloadNewVersionText;
            private set
            {
                if (string.Equals(_downloadNewVersionText, value, StringComparison.Ordinal))
                    return;

                _downloadNewVersionText = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(DownloadNewVersionText));
            }
        }
        private string _downloadNewVersionHintText;
        /// <summary>
        /// Set only from CanDownloadNewVersion, when no newer version is available.
        /// </summary>
        public  string DownloadNewVersionHintText
        {
            get => _downloadNewVersionHintText;
            private set
            {
                if (string.Equals(_downloadNewVersionHintText, value, StringComparison.Ordinal))
                    return;

                _downloadNewVersionHintText = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(DownloadNewVersionHintText));
            }
        }

        private RelayCommand _downloadNewVersion;
        public RelayCommand DownloadNewVersion
        {
            get => _downloadNewVersion;
            private set
            {
                if (Equals(_downloadNewVersion, value))
                {
                    return;
                }

                _downloadNewVersion = value;
                IsChanged = true;
                RaisePropertyChanged("DownloadNewVersion");
            }
        }

        private RelayCommand _checkUpdates;
        public RelayCommand CheckUpdates
        {
            get => _checkUpdates;
            private set
            {
                if (Equals(_checkUpdates, value))
                {
                    return;
                }

                _checkUpdates = value;
                IsChanged = true;
                RaisePropertyChanged("CheckUpdates");
            }
        }

        private RelayCommandCmd<object> _cmdRemoveSSID = null;
        public RelayCommandCmd<object> CmdRemoveSSID
        {
            get => _cmdRemoveSSID;
            private set
            {
                if (Equals(CmdRemoveSSID, value))
                {
                    return;
                }

                _cmdRemoveSSID = value;
                IsChanged = true;
                RaisePropertyChanged("CmdRemoveSSID");
            }
        }

        private bool _enableDnsLeakFix;
        /// <summary>
        /// Loaded from the service when it is reachable, otherwise from the cached profile.
        /// </summary>
        public bool EnableDnsLeakFix
        {
            get => _enableDnsLeakFix;
            set
            {
                if (_enableDnsLeakFix == value)
                    return;
                _enableDnsLeakFix = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(EnableDnsLeakFix));
            }
        }

        private bool _enableExtensiveLogsCollection;
        public bool EnableExtensiveLogsCollection
        {
            get => _enableExtensiveLogsCollection;
            set
            {
                if (_enableExtensiveLogsCollection == value)
                    return;
                _enableExtensiveLogsCollection = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(EnableExtensiveLogsCollection));
            }
        }

        private bool _connectOnLaunch;
        public bool ConnectOnLaunch
        {
            // The getter ORs with AlwaysOnEnabled, while ApplyChangesImpl saves the backing field,
            // so AlwaysOn does not overwrite the user's own choice.
            get => _connectOnLaunch || AlwaysOnEnabled;
            set
            {
                if (_connectOnLaunch == value)
                    return;
                _connectOnLaunch = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(ConnectOnLaunch));
            }
        }

        private bool _changeConnectOnLaunchLocked;
        /// <summary>
        /// SetStateImpl keeps this false while AlwaysOn is enabled, even if the profile enforces
        /// the setting.
        /// </summary>
        public bool ChangeConnectOnLaunchLocked
        {
            get => _changeConnectOnLaunchLocked;
            set
            {
                if (_changeConnectOnLaunchLocked == value)
                    return;
                _changeConnectOnLaunchLocked = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(ChangeConnectOnLaunchLocked));
            }
        }

        private bool _changeDnsLeakFixLocked;
        public bool ChangeDnsLeakFixLocked
        {
            get => _changeDnsLeakFixLocked;
            set
            {
                if (_changeDnsLeakFixLocked == value)
                    return;
                _changeDnsLeakFixLocked = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(ChangeDnsLeakFixLocked));
            }
        }

        private RelayCommand<int> _changeProtocol;
        /// <summary>
        /// Its parameter is an index into SupportedProtocols; the command body selects that index
        /// and applies it at once.
        /// </summary>
        public RelayCommand<int> ChangeProtocol
        {
            get => _changeProtocol;
            private set
            {
                if (Equals(ChangeProtocol, value))
                {
                    return;
                }

                _changeProtocol = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(ChangeProtocol));
            }
        }
        
        public IServiceConfigSvc ServiceConfigSvc => _applicationServices.ServiceConfigSvc;

        internal bool ShouldUpdateCurrentSSID()
        {
            // The SSID poll runs only while auto Wi-Fi security is effectively on and either the
            // trusted list is locked or the user's trusted-networks toggle is on. For example,
            // auto on, unlocked and toggle off gives false.
            return AutoWifiSecEnabled && (ChangeTrustedWiFiNetworksLocked || TrustedWifiNetworksToggleEnabled);
        }                   

        internal bool CanAddSsid()
        {
            // Adding is allowed when the toggle is on and the list is not locked, or whenever
            // IsTrustedWiFiOverride is set. For example, toggle on and locked gives false unless
            // the override is set.
            var canAdd = TrustedWifiNetworksToggleEnabled && !ChangeTrustedWiFiNetworksLocked;
            canAdd |= IsTrustedWiFiOverride;
            // Side effect: each call also refreshes CanAddTrustedSsid. Both command predicates
            // call this method, so the property follows whenever the view re-queries them.
            CanAddTrustedSsid = canAdd;
            return canAdd;
        }

        private bool _isTrustedWiFiOverride;
        public bool IsTrustedWiFiOverride
        {
            get => _isTrustedWiFiOverride;
            set
            {
                if (_isTrustedWiFiOverride == value)
                    return;
                _isTrustedWiFiOverride = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(IsTrustedWiFiOverride));
            }
        }

        private bool _canAddTrustedSsid;
        public bool CanAddTrustedSsid
        {
            get => _canAddTrustedSsid;
            set
            {
                if (_canAddTrustedSsid == value)
                    return;
                _canAddTrustedSsid = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanAddTrustedSsid));
            }
        }

        internal bool RemoveSsid_CanExecute(object p)
        {
            var ssid = p as Ssid;
            // The override allows removing any item. Otherwise removal needs add permission and a
            // plain Ssid; p as Ssid yields null for other parameter types, and EditableSsid
            // entries are excluded.
            var canExecute = IsTrustedWiFiOverride;
            canExecute |= (CanAddSsid() && ssid != null && !(ssid is EditableSsid));
            return canExecute;
        }
        

        /// <summary>
        /// The skin's short display name is filled into the resource text each time the tooltip is
        /// read.
        /// </summary>
        public string ConnectOnLaunchTooltipText => string.Format(Resources.ConnectOnLaunchTooltipText, _skinManager.AppDispNameShort);

        public string AutomaticUpdateTooltipText => string.Format(Resources.AutomaticUpdateTooltipText, _skinManager.AppDispNameShort);

        public string ExtensiveLogsCollectionTooltipText => Resources.ExtensiveLogsCollectionTooltipText;

        /// <summary>
        /// These wrappers and the ones below re-read Resources on every access, which is why
        /// ChangeLanguage only has to raise their names.
        /// </summary>
        public string Settings_SetByAdmin => Resources.Settings_SetByAdmin;

        public string Settings_SetByAdminTooltip => Resources.Settings_SetByAdminTooltip;

        public string Settings_ManagedByAdmin => Resources.Settings_ManagedByAdmin;

        public string Settings_AlwaysOnVPN => Resources.Settings_AlwaysOnVPN;

        public string Settings_AlwaysOnVPNTooltip => Resources.Settings_AlwaysOnVPNTooltip;

        public string Settings_AutoWiFiSecurity => Resources.Settings_AutoWiFiSecurity;

        public string Settings_AutoWiFiSecurityTooltip => Resources.Settings_AutoWiFiSecurityTooltip;

        public string Settings_Select => Resources.Settings_Select;

        public string Settings_Selected => Resources.Settings_Selected;

        public string Settings_AlternateRoute => Resources.Settings_AlternateRoute;

        // General Settings
        public string SettingsGeneral_ConnectOnLaunch => Resources.SettingsGeneral_ConnectOnLaunch;

        public string SettingsGeneral_EnableNotifications => Resources.SettingsGeneral_EnableNotifications;
        public string SettingsGeneral_EnableNotificationsTooltip => Resources.SettingsGeneral_EnableNotificationsTooltip;
        public string SettingsGeneral_SecurityEventsNotifications => Resources.SettingsGeneral_SecurityEventsNotifications;
        public string SettingsGeneral_SecurityEventsNotificationsTooltip => Resources.SettingsGeneral_SecurityEventsNotificationsTooltip;

        public string SettingsGeneral_CheckForUpdates => Resources.SettingsGeneral_CheckForUpdates;

        public string SettingsGeneral_AutomaticUpdates => Resources.SettingsGeneral_AutomaticUpdates;

        public string SettingsGeneral_ExtensiveLogsCollection => Resources.SettingsGeneral_ExtensiveLogsCollection;

        public string SettingsGeneral_UseVpnInterfaceDns => Resources.SettingsGeneral_UseVpnInterfaceDns;

        public string SettingsScreen_Title => Resources.SettingsScreen_Title;

        public string SettingsScreen_TabGeneral => Resources.SettingsScreen_TabGeneral;

        public string SettingsScreen_TabNetwork => Resources.SettingsScreen_TabNetwork;

        public string SettingsScreen_TabProtocols => Resources.SettingsScreen_TabProtocols;

        // Network Settings
        public string SettingsNetwork_AlwaysOnVPN => Resources.SettingsNetwork_AlwaysOnVPN;

        public string SettingsNetwork_AlwaysOnVPN_Description => Resources.SettingsNetwork_AlwaysOnVPN_Description;

        public string SettingsNetwork_AutoWiFiSecurity => Resources.SettingsNetwork_AutoWiFiSecurity;

        public string SettingsNetwork_AutoWiFiSecurity_Description => Resources.SettingsNetwork_AutoWiFiSecurity_Description;

        public string SettingsNetwork_TrustedWiFiNetworks => Resources.SettingsNetwork_TrustedWiFiNetworks;

        public string SettingsNetwork_TrustedWiFiNetworks_Description => Resources.SettingsNetwork_TrustedWiFiNetworks_Description;

        // Language
        public string LanguagePreferences => Resources.LanguagePreferences;

        // Limited access to the network
        public string LimitedNetworkModeEnabled => Resources.LimitedNetworkModeEnabled;
        public string LimitedNetworkModeMessage => Resources.LimitedNetworkModeMessage;
        public string LimitedNetworkConnectionFailed => Resources.LimitedNetworkConnectionFailed;
        public string LimitedNetworkConnectionFailedMessage => Resources.LimitedNetworkConnectionFailedMessage;

        // Trusted Wi-Fi networks
        public string AddToTrusted => Resources.SettingsNetwork_Add;
        public string RemoveFromTrusted => Resources.SettingsNetwork_Remove;
        public string CurrentWifiNetworkList => Resources.SettingsNetwork_CurrentWiFiNetwork;
        public string TrustedWifiNetworksList => Resources.SettingsNetwork_TrustedWiFiNetworks;

        internal void CmdRemoveSsid_Execute(object p)
        {
            var ssid = p as Ssid;                                 
            // The removal is reported with the SSID value before the item leaves the collection.
            EventReporting.ReportEventAsync(ReportingEvent.BuildSettingsEvent("Network Settings", "settings|network|trusted_network_removed")
                .WithContextParam("wifi_ssid", ssid.Value), false);
            // Removing raises CollectionChanged, which re-checks whether the current SSID is still
            // trusted.
            WhitelistedSSIDs.Remove(ssid);
            // IsChanged is set before the command runs, because the ApplyChanges predicate reads
            // it. The removal is then saved at once, without a separate apply.
            IsChanged = true;
            ApplyChanges?.Execute(null);
        }

        protected virtual void Init()
        {
            // Subscribed before SetState runs, so filling the list during load already keeps
            // IsCurrentWifiTrusted current.
            WhitelistedSSIDs.CollectionChanged += WhitelistedSSIDs_CollectionChanged;
            ApplyChanges = new RelayCommand(ApplyChangesImpl, () => IsChanged);
            OpenKnowledgeBase = new RelayCommand(OpenKnowledgeBaseImpl);
            OpenSupportTicket = new RelayCommand(OpenSupportTicketImpl);
            PerformSpeedTest = new RelayCommand(PerformSpeedTestImpl);
            // Selecting a protocol applies all settings at once. The predicate disables the
            // command while the restricted connection pins OpenVPN.
            ChangeProtocol = new RelayCommand<int>(i =>
            {
                SelectedIndex = i;
                ApplyChangesImpl();
            }, i => !IsRestrictedConnection);
            CmdRemoveSSID = new RelayCommandCmd<object>(CmdRemoveSsid_Execute, RemoveSsid_CanExecute);
            // Sets the button text before the command exists, so the first render already shows a
            // version.
            SetDownloadButtonText();
            DownloadNewVersion = new RelayCommand(DownloadNewVersionImpl, CanDownloadNewVersion);
            CheckUpdates = new RelayCommand(CheckUpdatesImpl, CanCheckUpdates);
            // Same search as IndexOfProtocol, but falls back to 0 instead of -1. For example, an
            // OpenVPN profile gives 2, and an unlisted type gives 0.
            SelectedIndex = SupportedProtocols.Select((item, index) => new { item, index }).FirstOrDefault(x => x.item.Protocol == CurrentProfile.ProtocolType)?.index ?? 0;
            // Not awaited. Init carries on once SetStateImpl reaches its first await, and the rest
            // of the load finishes later.
            SetState();
            CmdTrustCurrentSsid = new RelayCommandCmd<object>(CmdTrustCurrentSsid_Execute, CmdTrustCurrentSsid_CanExecute);

            // The polling loop runs on the thread pool with no exit condition. It starts after the
            // commands exist, because the loop's checks read properties the commands also use.
            Task.Run(PollCurrentSsidAsync);

            async Task PollCurrentSsidAsync()
            {
                while (true)
                {
                    if (ShouldUpdateCurrentSSID())
                        CurrentSSID = await _wifiListener.GetDeviceIdAsync();

                    await Task.Delay(2000);
                }
            }
        }

        // New language-related properties
        private ObservableCollection<LanguageItem> _languages;
        public ObservableCollection<LanguageItem> Languages
        {
            get => _languages;
            set
            {
                // Equals here compares references unless LanguageItem's collection type overrides
                // it; an equal list is ignored.
                if (Equals(this.Languages, value))
                    return;
                _languages = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(Languages));
            }
        }

        private async Task<string> GetUserLanguageCode()
        {
            try
            {
                // Uses the current Windows user's SID from the sid field, which is initialised
                // before the constructor body starts the language load.
                var userConfig = await _applicationServices.GetUserConfig(sid);
                // A missing config, or an empty selected language, both fall back to "en".
                string cultureCode = string.IsNullOrEmpty(userConfig?.SelectedLanguage) ? "en" : userConfig.SelectedLanguage;
                return cultureCode;
            }
            catch (Exception e)
            {
                // On any failure the error is logged and the method falls through to the same "en"
                // fallback.
                Logger.Error(e, "Failed to load user config");
            }
            // Fall back to default language
            return "en";
        }

        private LanguageItem _selectedLanguage;
        /// <summary>
        /// Current Windows user's SID string, or null when the identity has no user SID. It is used
        /// both to read and to update the language config.
        /// </summary>
        private string sid = WindowsIdentity.GetCurrent().User?.Value;

        public LanguageItem SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                // Any change, including the one LoadLanguages makes at start-up, triggers
                // ApplySelectedLanguage. Start-up therefore also sends a language update request
                // for the stored language.
                if (_selectedLanguage != value)
                {
                    _selectedLanguage = value;
                    IsChanged = true;
                    RaisePropertyChanged("SelectedLanguage");                           
                    if (_selectedLanguage != null)
                    {                                        
                        // Fire-and-forget. The continuation runs only when the task faults, and
                        // only logs the exception on the default scheduler.
                        ApplySelectedLanguage(_selectedLanguage).ContinueWith(t =>
                        {
                            Logger.Error(t.Exception, "Failed to apply selected language");
                        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                    }
                }
            }
        }

        private async Task ApplySelectedLanguage(LanguageItem langItem)
        {
            // Get the language code from the selected language name
            var code = LanguageManager.GetLanguageCodeFromName(langItem.Name);

            // Update the user profile with the new language
            var request    = new ChangeLanguageRequest() { Sid = sid, Language = code };
            // The language is switched on the dispatcher only when the service returns a non-null
            // config, so a failed update leaves the UI language unchanged.
            var userConfig = await _applicationServices.UpdateUserLanguageConfigAsync(request);
            if (userConfig is not null)
            {
                _applicationDispatcher.Invoke(() => LanguageManager.ChangeLanguage(code));
            }
        }

        /// <summary>
        /// Fixed list of five entries. The first, English, is the fallback in LoadLanguages when
        /// the stored code maps to no listed name.
        /// </summary>
        private static readonly List<(string name, string code, string image)> LanguageDefinitions = new()
        {
            (name: "English", code: "en", image: "uk-flag"),
            (name: "Français", code: "fr", image: "fr-flag"),
            (name: "Español", code: "es", image: "es-flag"),
            (name: "Deutsch", code: "de", image: "de-flag"),
            (name: "Italiano", code: "it", image: "it-flag")
        };

        private async Task LoadLanguages()
        {
            Logger.Info("LoadLanguages: Starting language loading process.");

            // The stored code, or "en", is turned into a display name so it can be matched against
            // the Name of each item.
            var currentLangCode = await GetUserLanguageCode();
            Logger.Trace($"LoadLanguages: Retrieved user language code: '{currentLangCode}'.");

            var selectedLangName = LanguageManager.GetLanguageNameFromCode(currentLangCode);

            DorlaTorProcess.GetAppDataDirectory("ImagesCache");

            // Create the languages collection with standard languages
            var languages = new ObservableCollection<LanguageItem>(LanguageDefinitions.Select(lang => new LanguageItem
            {
                Name = lang.name,
                FlagResourceKey = lang.image
            }));

            // Select the appropriate language based on the current culture
            var selectedLanguage = languages.FirstOrDefault(l => l.Name == selectedLangName) ?? languages.FirstOrDefault(); // Default to English if not found

            // Only the selected name, or a note that none matched, is traced.
            Logger.Trace(selectedLanguage != null ? $"LoadLanguages: Selected language: '{selectedLanguage.Name}'." : "LoadLanguages: No matching language found, using default.");

            // Ensure UI updates happen on the UI thread
            _applicationDispatcher.Invoke(() =>
            {
                // Languages is assigned before SelectedLanguage, so the bound list already holds
                // the selected item when the selection changes.
                Languages        = languages;
                SelectedLanguage = selectedLanguage;
            });
        }

        /// <summary>
        /// Dependencies are copied first. The protocol list and the SSID collection must exist
        /// before Init, because Init subscribes to and indexes them.
        /// </summary>
        public SettingsPageVm(ExternalDependenciesManager externalDependenciesManager, StaticDependenciesManager staticDependenciesManager, InternalDependenciesManager internalDependenciesManager)
        {
            _application = externalDependenciesManager.Application;
            _applicationDispatcher = externalDependenciesManager.ApplicationDispatcher;
            _dorlaTorApp = staticDependenciesManager.DorlaTorApp;
            _applicationInfo = internalDependenciesManager.ApplicationInfo;
            _appContext = internalDependenciesManager.AppContext;
            _skinManager = internalDependenciesManager.SkinManager;
            _applicationServices = internalDependenciesManager.ApplicationServices;
            _wifiListener = staticDependenciesManager.WifiListener;
            _appCommands = staticDependenciesManager.AppCommands;
            // Taken once at construction; CurrentVersion never changes afterwards.
            _currentVersion = _dorlaTorApp.CurrentVersion;
            _supportedProtocols = CreateDescriptions();
            _whitelistedSsids = new ObservableCollection<Ssid>();
            Init();          
            
            // Subscribe to the LanguageChanged event
            LanguageManager.LanguageChanged += ChangeLanguage;

            // The language list loads on the thread pool, and LoadLanguages marshals its results
            // to the dispatcher itself.
            Task.Run(StartLoadLanguages);

            async Task StartLoadLanguages()
            {
                await LoadLanguages();
            }
        }
        
        /// <summary>
        /// Indicates if the wifi network associated to the current wifi ssid is trusted.
        /// </summary>
        private bool _isCurrentWifiTrusted;
        /// <summary>
        /// Recomputed by CheckCurrentSsidTrusted whenever CurrentSSID or the whitelist changes.
        /// </summary>
        public bool IsCurrentWifiTrusted
        {
            get => _isCurrentWifiTrusted;
            set
            {
                if (_isCurrentWifiTrusted == value)
                    return;

                _isCurrentWifiTrusted = value;
                IsChanged            = true;
                RaisePropertyChanged("IsCurrentWifiTrusted");
            }
        }
        
        private void WhitelistedSSIDs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CheckCurrentSsidTrusted();
        }
        
        private void CheckCurrentSsidTrusted()
        {
            //check if the current ssid is already trusted.
            IsCurrentWifiTrusted = WhitelistedSSIDs?.Any(x => x.Value == CurrentSSID) ?? false;
        }
        
        private RelayCommandCmd<object> _cmdTrustCurrentSsid;
        public RelayCommandCmd<object> CmdTrustCurrentSsid
        {
            get => _cmdTrustCurrentSsid;
            set
            {
                if (Equals(CmdTrustCurrentSsid, value))
                {
                    return;
                }

                _cmdTrustCurrentSsid = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CmdTrustCurrentSsid));
            }
        }
        
        protected bool CmdTrustCurrentSsid_CanExecute(object p)
        {
            // Needs add permission, a non-blank SSID and no existing entry. The SSID string is
            // converted to an Ssid, so the Contains match follows Ssid's own equality. A null list
            // is treated as empty.
            return (CanAddSsid() && !string.IsNullOrWhiteSpace(CurrentSSID) && !(WhitelistedSSIDs ?? new ObservableCollection<Ssid>()).Contains((Ssid)CurrentSSID));
        }
                                           
        private void CmdTrustCurrentSsid_Execute(object p)
        {
            // Adds the SSID and applies at once, so trusting the current network persists without
            // a separate apply.
            AddReadonlySsid(CurrentSSID);
            ApplyChanges?.Execute(null);
        }

        private void UpdateTopNotification()
        {
            // ResctrictionEnabled posts an info notification and Error posts an alert.
            // ResctrictionDisabled posts nothing and leaves any existing notification in place.
            if (RestrictedConnectionState == RestrictedConnectionStates.ResctrictionEnabled)
            {
                _appContext.MainPageVm.TopNotification = new TopNotification()
                {
                    Title = LimitedNetworkModeEnabled,
                    MessagePt1 = LimitedNetworkModeMessage,
                    Mode = TopNotificationMode.Info,
                    ResetCommand = new RelayCommand(_appContext.MainPageVm.ResetTopNotification)
                };

                // The notification window is requested only when the quick-access UI is active,
                // and not when the main window is active.
                _appCommands.ShowNotificationWindow(_appContext.MainPageVm.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);
            }
            else if (RestrictedConnectionState == RestrictedConnectionStates.Error)
            {
                _appContext.MainPageVm.TopNotification = new TopNotification()
                {
                    Title = LimitedNetworkConnectionFailed,
                    MessagePt1 = LimitedNetworkConnectionFailedMessage,
                    Mode = TopNotificationMode.Alert,
                    ResetCommand = new RelayCommand(_appContext.MainPageVm.ResetTopNotification)
                };

                _appCommands.ShowNotificationWindow(_appContext.MainPageVm.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);
            }
        }

        public int IndexOfProtocol(ProtocolType protocol)
        {
            // Returns -1 when the protocol is missing or the list is null. With the fixed list,
            // OpenVPN gives 2 and Auto gives 0.
            return SupportedProtocols?.Select((item, index) => new { item, index }).FirstOrDefault(x => x.item.Protocol == protocol)?.index ?? -1;
        }

        /// <summary>
        /// Memorize the IsRestrictedConnection
        /// It is used in cmd methods to prevent to override the setting preference
        /// </summary>
        private void UpdateIsRestrictedConnection()
        {
            // True only when the state is ResctrictionEnabled and the OpenVPN entry is selected.
            // For example, in enabled state picking WireGuard (index 1) makes it false, and the
            // IsRestrictedConnection setter then restores the profile's protocol.
            IsRestrictedConnection = (RestrictedConnectionState == RestrictedConnectionStates.ResctrictionEnabled) && (SelectedIndex == IndexOfProtocol(ProtocolType.OpenVPN));
        }    

        /// <summary>
        /// Handles the restriction state requested by the main view.
        /// If the VPN connection fails to return the maximum number of retries, displays the corresponding message to the user
        /// Selects the appropriate protocol and displays the corresponding message to the user
        /// </summary>
        private void SetRestrictedNetworkUiState(bool isRetriesToPublicNetworkExhausted)
        {
            // The state is set first, which recomputes the flag with the old selection. The
            // OpenVPN selection below then recomputes it again.
            if (isRetriesToPublicNetworkExhausted)
                RestrictedConnectionState = RestrictedConnectionStates.Error;
            else
                RestrictedConnectionState = RestrictedConnectionStates.ResctrictionEnabled;

            if (SupportedProtocols != null)
            {
                var index = IndexOfProtocol(ProtocolType.OpenVPN);
                // If the OpenVPN entry is missing, the current selection is kept rather than set
                // to -1.
                SelectedIndex = index >= 0 ? index : SelectedIndex;
            }
        }

        /// <summary>
        /// Displays the restricted access message to the user
        /// </summary>
        public void UpdateRestrictedNetworkUiState(bool isRestrictedNetwork, bool isRetriesToPublicNetworkExhausted)
        {
            // A non-restricted network always returns to ResctrictionDisabled, whatever the retry
            // flag says.
            if (isRestrictedNetwork)
                SetRestrictedNetworkUiState(isRetriesToPublicNetworkExhausted);
            else
                RestrictedConnectionState = RestrictedConnectionStates.ResctrictionDisabled;
        }

        private void CheckUpdatesImpl()
        {
            EventReporting.ReportEventAsync(ReportingEvent.BuildSettingsEvent("General Settings", "settings|general|check_for_updates"), false);
            var appConfig = WebApi.AppConfig;
            // With no server config, the user is told the version is up to date.
            if (appConfig == null)
            {
                _appContext.MainPageVm?.ShowVersionUpToDate();
                return;
            }

            // An unparsable server version skips both the upgrade branch and the downgrade branch,
            // unless the simulation flag is set, and ends in the up-to-date message.
            var validVersionInfoReceived = Version.TryParse(appConfig.LatestVersion, out var latestVersionAvailableInServer);
            var simulateNewVersionAvailable = TroubleshootingFlags.SimulateNewVersionAvailable();
            var upgradeTriggered = false;
            // The troubleshooting flag forces the upgrade path even when the server version is
            // missing or older.
            if ((validVersionInfoReceived && VersionHelper.NeedUpdateTo(_applicationInfo.CurrentAppVersion, latestVersionAvailableInServer)) || simulateNewVersionAvailable)
            {
                Logger.Info($"ShowUpgradeNotification: from {_applicationInfo.CurrentAppVersion} " +
                            $"to {appConfig.LatestVersion} (troubleshooting flag is {simulateNewVersionAvailable})");

                _appContext.MainPageVm?.ShowUpgradeNotification(appConfig);
                upgradeTriggered = true;
                _appContext.MainPageVm?.SetUpgradeSuggestedIfForced();
            }
            else if (validVersionInfoReceived && VersionHelper.CanDowngradeTo(_applicationInfo.CurrentAppVersion, latestVersionAvailableInServer))
            {
                Logger.Info($"ShowUpgradeNotification (downgrade): from {_applicationInfo.CurrentAppVersion} to {latestVersionAvailableInServer}");
                _appContext.MainPageVm?.ShowUpgradeNotification(appConfig);
                upgradeTriggered = true;
                _appContext.MainPageVm?.SetUpgradeSuggestedIfForced();
            }

            if (!upgradeTriggered)
            {
                _appContext.MainPageVm?.ShowVersionUpToDate();
            }
        }

        private bool CanCheckUpdates()
        {
            // Manual checks are enabled only while automatic updates are off in the profile.
            // SetStateImpl refreshes this at the end of each load.
            return !(bool)CurrentProfile.AutomaticUpdates;
        }

        private void SetWhitelistedSsids(IEnumerable<Ssid> ssids)
        {
            // When called off the UI thread, the call is re-posted with BeginInvoke and returns at
            // once, so the caller continues before the list is filled.
            if (!_applicationDispatcher.CheckAccess())
            {
                _applicationDispatcher.BeginInvoke(new Action<IEnumerable<Ssid>>(SetWhitelistedSsids), ssids);
                return;
            }

            var ssidNames = new List<string>();
            ssidNames.AddRange(ssids.Select(x => x.Value).ToList());
            if (CurrentProfile.TrustedWifiNetworks != null)
                ssidNames.AddRange(CurrentProfile.TrustedWifiNetworks);
            // Service names come first, then the profile's. For example, service [A, B] and
            // profile [B, C] give A, B, C. Duplicates are removed with case-sensitive string
            // equality.
            ssidNames = ssidNames.Distinct().ToList();

            // Clear and each Add raise CollectionChanged, so the trust check runs once per step.
            WhitelistedSSIDs.Clear();
            foreach (var ssidName in ssidNames)
            {
                WhitelistedSSIDs.Add(new Ssid()
                {
                    Value = ssidName
                });
            }
        }

        private void EditableSsidOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Reacts only to Value changes. Once an editable entry gets non-blank text, a plain
            // entry with that text is added and the edit field is cleared.
            if (propertyChangedEventArgs.PropertyName != nameof(Ssid.Value))
                return;

            var ssid = (Ssid)sender;
            if (string.IsNullOrWhiteSpace(ssid.Value))
                return;

            AddReadonlySsid(ssid.Value);
            // Clearing the field raises this handler again, but the blank check returns early.
            ssid.Value = string.Empty;
        }

        public void OnIsChangedChanged()
        {
            if (!_applicationDispatcher.CheckAccess())
            {
                // Synchronous Invoke, so the command's enabled state is already refreshed when the
                // property setter continues.
                _applicationDispatcher.Invoke(new Action(OnIsChangedChanged));
                return;
            }

            ApplyChanges.RaiseCanExecuteChanged();
        }

        private void OpenKnowledgeBaseImpl()
        {
            BrowserLink.OpenUrl(WebApi.AppConfig.KnowledgeBaseUrl);
        }

        private void OpenSupportTicketImpl()
        {
            // A support contact beginning with a web address prefix (any letter case) opens in the
            // browser; anything else is treated as a mail address.
            if (_skinManager.SupportEmail.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || _skinManager.SupportEmail.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                BrowserLink.OpenUrl(_skinManager.SupportEmail);
            }
            else
            {
                // The mail address is opened through shell execution, so the system's default mail
                // handler is used.
                Process.Start(new ProcessStartInfo("mailto:" + _skinManager.SupportEmail)
                {
                    UseShellExecute = true
                });     
            }
                
        }

        private void PerformSpeedTestImpl()
        {
            // Opens a fixed speed-test web page in the browser.
            BrowserLink.OpenUrl("http://www.speedtest.net");
        }

        private void DownloadNewVersionImpl()
        {
            // The download link comes from the server app config read at click time.
            BrowserLink.OpenUrl(WebApi.AppConfig.GetInstallerDownloadLink());
        }

        private bool CanDownloadNewVersion()
        {
            // Besides answering CanExecute, this sets the hint text and refreshes the button text
            // on every query the view makes.
            var canExecute = IsNewVersionAvailable();
            if (!canExecute)
            {
                DownloadNewVersionHintText = Resources.DownloadNewVersionHintText;
            }

            SetDownloadButtonText();
            return canExecute;
        }

        private void SetDownloadButtonText()
        {
            var currentVersion = _applicationInfo.CurrentAppVersion.ToString();
            // WebApi.AppConfig is read only when IsNewVersionAvailable is true, and that already
            // implies a non-null config with a parsable version.
            DownloadNewVersionText = string.Format(Resources.DownloadNewVersionText, IsNewVersionAvailable() ? WebApi.AppConfig.LatestVersion : currentVersion);
        }

        private bool IsNewVersionAvailable()
        {
            var result = false;
            try
            {
                var latestVersion = WebApi.AppConfig?.LatestVersion;
                // A null config yields a null string that does not parse, so the result is false.
                // The rollout rule is VersionHelper.NeedRolloutTo, not the NeedUpdateTo rule
                // CheckUpdatesImpl uses.
                result = Version.TryParse(latestVersion, out var version) && VersionHelper.NeedRolloutTo(_applicationInfo.CurrentAppVersion, version);
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as no new version.
                Logger.Error(ex, "IsNewVersionAvailable failed");
            }

            return result;
        }

        private static ObservableCollection<ProtocolViewModel> CreateDescriptions()
        {
            // List order fixes the indices: Auto 0, WireGuard 1, OpenVPN 2.
            return new ObservableCollection<ProtocolViewModel>
            {
                new ProtocolViewModel(ProtocolType.Auto),
                new ProtocolViewModel(ProtocolType.WireGuard),
                new ProtocolViewModel(ProtocolType.OpenVPN)
            };
        }

        public void AddReadonlySsid(string ssid)
        {
            // An exact, case-sensitive match already in the list means nothing is added and no
            // event is reported.
            if (!WhitelistedSSIDs.Any(x => x.Value == ssid))
            {
                // The new entry goes before the current last item rather than after it. For
                // example, with 3 entries it is inserted at index 2; with 0 or 1 entries it goes
                // in at index 0.
                var maxIndex = Math.Max(0, WhitelistedSSIDs.Count - 1);
                WhitelistedSSIDs.Insert(maxIndex, new Ssid() { Value = ssid });            
                EventReporting.ReportEventAsync(ReportingEvent.BuildSettingsEvent("Network Settings", "settings|network|trusted_network_added")
                    .WithContextParam("wifi_ssid", ssid), false);
            }
        }

        private void TryUpdate<T>(Func<T> getter, Action<T> setter, T newValue, string name)
        {
            try
            {
                // Returns early when Ace.LE.Is reports the current value against the new one.
                // After setting, the value is read back, and Ace.LE.IsNot decides whether to
                // throw. The catch below turns either an exception from the setter or that throw
                // into a logged error.
                var currentValue = getter();
                if (Ace.LE.Is(currentValue, newValue))
                    return;
                setter(newValue);
                if (Ace.LE.IsNot(getter(), newValue))
                    throw new Exception($"Can not change {name} from {getter()} to {newValue}");
            }
            catch (Exception ex)
            {
                var msg = "Failed to set " + name;
                Logger.Error(ex, msg);
            }
        }

        private bool GetAlwaysOnAutorun() 
            => Autorun.Instance.IsEnabled(AppStartReasons.AlwaysOn);

        private void SetAlwaysOnAutorun(bool value) 
            => Autorun.Instance.Enable(value, AutorunReason.AlwaysOn);

        protected bool GetKillSwitch() => 
            (CurrentProfile.KillSwitch?.Enforced ?? false) && (bool)CurrentProfile.KillSwitch;

        public async Task SetState()
        {
            // Waits for any earlier load to finish. The finally releases the slot even when a load
            // throws.
            await _setStateLock.WaitAsync();
            try
            {
                await SetStateImpl();
            }
            finally
            {
                _setStateLock.Release();
            }
        }

        private async Task SetStateImpl()
        {
            CloseRequested = false;

            // Reachability is read first, because it picks the source for several settings further
            // down.
            IsWinServiceAcessible = await ServiceConfigSvc.IsReachable();

            // While the restricted connection pins OpenVPN, the profile's protocol is not
            // re-selected; otherwise the same search as in Init is applied, with 0 as the
            // fallback.
            if (!IsRestrictedConnection)
            {
                SelectedIndex = SupportedProtocols.Select((item, index) => new { item, index }).FirstOrDefault(x => x.item.Protocol == CurrentProfile.ProtocolType)?.index ?? 0;
            }
            
            AutoStartEnabled = Autorun.Instance.IsEnabled(AppStartReasons.StartOnBoot);
            ConnectOnLaunch = (bool)CurrentProfile.ConnectOnLaunch;
            // A missing security-notification setting counts as enabled and not locked.
            SecurityNotificationsEnabled = CurrentProfile.ShowIASecurityNotifications?.Value ?? true;
            SecurityNotificationsLocked = CurrentProfile.ShowIASecurityNotifications?.Enforced ?? false;
            NotifyOnVPNStateChange = (bool)CurrentProfile.NotifyVPNStateChange;
            AutomaticUpdates = (bool)CurrentProfile.AutomaticUpdates;

            if (IsWinServiceAcessible)
            {
                EnableDnsLeakFix = await ServiceConfigSvc.IsDnsLeakFixEnabled();
                // The trusted SSIDs come from the Wi-Fi service over IPC. SetWhitelistedSsids
                // merges them with the profile's own list.
                var trustedSSIDs = await new SvcClientFactory(_applicationServices.IpcCallInvoker).Create<IWifiSvc>().GetTrustedSsids();
                SetWhitelistedSsids(trustedSSIDs.Select(s => (Ssid)s));
                AlwaysOnEnabled = await ServiceConfigSvc.IsAlwaysOnEnabled();
                EnableExtensiveLogsCollection = await ServiceConfigSvc.IsExtensiveLogsCollectionEnabled();
            }
            else
            {
                // Fallback when the service is unreachable: every value is taken from the cached
                // profile, including auto Wi-Fi security.
                EnableDnsLeakFix = (bool)CurrentProfile.DnsLeakFix;
                EnableExtensiveLogsCollection = (bool)CurrentProfile.ExtensiveLogsCollection;
                SetWhitelistedSsids((CurrentProfile.TrustedWifiNetworks ?? new List<string>()).Select(s => (Ssid)s));
                AlwaysOnEnabled = (bool)CurrentProfile.AlwaysOnEnabled;
                AutoWifiSecEnabled = (bool)CurrentProfile.AutoWifiSecurity;
            }

            // With AlwaysOn on, the auto Wi-Fi security field is not reloaded, because its getter
            // already reports true.
            if (AlwaysOnEnabled)
            {
                GetKillSwitch();
            }
            else
            {
                AutoWifiSecEnabled = (bool)CurrentProfile.AutoWifiSecurity;
            }

            // A missing trusted-Wi-Fi setting means the toggle is off.
            TrustedWifiNetworksToggleEnabled = CurrentProfile.TrustedWifi?.Value ?? false;
            ChangeAlwaysOnLocked = CurrentProfile.AlwaysOnEnabled?.Enforced ?? false;
            // AlwaysOn overrides the auto Wi-Fi security lock, as it does the ConnectOnLaunch lock
            // below.
            EnableAutoWifiSecLocked = !AlwaysOnEnabled && (CurrentProfile.AutoWifiSecurity?.Enforced ?? false);
            ChangeNotifyOnVPNStateLocked = CurrentProfile.NotifyVPNStateChange?.Enforced ?? false;
            ChangeDnsLeakFixLocked = CurrentProfile.DnsLeakFix?.Enforced ?? false;
            ChangeConnectOnLaunchLocked = !AlwaysOnEnabled && (CurrentProfile.ConnectOnLaunch?.Enforced ?? false);
            ChangeTrustedWiFiNetworksLocked = CurrentProfile.TrustedWiFiNetworksLocked?.Enforced ?? false;
            ChangeAutomaticUpdatesLocked = CurrentProfile.AutomaticUpdates?.Enforced ?? false;

            // The CheckUpdates refresh is sent to the dispatcher, since this method may resume on
            // a pool thread after its awaits.
            CallOnMainThread(CheckUpdates.RaiseCanExecuteChanged);
        }

        protected void ApplyChangesImpl()
        {
            // Sets the AlwaysOn autorun entry only if its current state differs; failures are
            // logged, not thrown.
            TryUpdate(GetAlwaysOnAutorun, SetAlwaysOnAutorun, AlwaysOnEnabled, "Always On - Autorun");
            // Each profile setting is replaced by a new object that keeps the previous Enforced
            // value and takes the page's value. A missing setting counts as not enforced.
            CurrentProfile.AlwaysOnEnabled = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.AlwaysOnEnabled?.Enforced ?? false,
                Value = AlwaysOnEnabled
            };

            // The AmAllowed autorun entry is enabled on every apply, whatever the page shows.
            Autorun.Instance.Enable(true, AutorunReason.AmAllowed);
            
            // Saves the backing field, so AlwaysOn's implied ConnectOnLaunch is not written to the
            // profile.
            CurrentProfile.ConnectOnLaunch = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.ConnectOnLaunch?.Enforced ?? false,
                Value = _connectOnLaunch
            };
            
            // SelectedIndex indexes the list directly, so it must be within range here.
            var selectedProtocol = SupportedProtocols[SelectedIndex].Protocol;
            if (selectedProtocol != CurrentProfile.ProtocolType)
            {
                // Maps the new protocol to the reported label. The event is sent only when the
                // selection differs from the saved protocol.
                var protocol = selectedProtocol switch
                {
                    ProtocolType.Auto => "auto",
                    ProtocolType.WireGuard => "wireguard",
                    ProtocolType.OpenVPN => "openvpn",
                    ProtocolType.MsSstp => throw new InvalidOperationException("Deprecated protocol used"), //Do not report deprecated protocol
                    _ => "unknown"
                };
                EventReporting.ReportEventAsync(ReportingEvent.BuildSettingsEvent("Protocols Settings", "settings|protocols|vpn_changed", "vpn_protocol", protocol), false);
            }
            CurrentProfile.ProtocolType = selectedProtocol;
            
            CurrentProfile.NotifyVPNStateChange = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.NotifyVPNStateChange?.Enforced ?? false,
                Value = NotifyOnVPNStateChange
            };

            CurrentProfile.ShowIASecurityNotifications = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.ShowIASecurityNotifications?.Enforced ?? false,
                Value = SecurityNotificationsEnabled
            };

            // Compared before the profile is overwritten further down, so this runs only when
            // automatic updates were just switched on and a server config exists.
            if ((bool)CurrentProfile.AutomaticUpdates != AutomaticUpdates && AutomaticUpdates && WebApi.AppConfig != null)
            {
                var validVersionInfoReceived = Version.TryParse(WebApi.AppConfig.LatestVersion, out var latestVersionAvailableInServer);
                if ((validVersionInfoReceived && VersionHelper.NeedUpdateTo(_applicationInfo.CurrentAppVersion, latestVersionAvailableInServer))
                    || TroubleshootingFlags.SimulateNewVersionAvailable())
                {
                    try
                    {
                        // Starts the download through IPC on the thread pool without waiting. If
                        // the call returns true, the upgrade notification is shown on the main
                        // thread.
                        Task.Run(() => _applicationServices.IpcCallInvoker.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), "StartDownloadUpdateTask", true)
                            .ContinueWith(t =>
                            {
                                if (t.Result)
                                    CallOnMainThread(() => _appContext.MainPageVm.ShowUpgradeNotification(WebApi.AppConfig));
                            }));
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Silent StartDownloadUpdateTask Got Exception {e}");
                    }
                }
            }

            CurrentProfile.AutomaticUpdates = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.AutomaticUpdates?.Enforced ?? false,
                Value = AutomaticUpdates
            };
            // Saves the backing field, so auto Wi-Fi security forced by AlwaysOn is not written to
            // the profile.
            CurrentProfile.AutoWifiSecurity = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.AutoWifiSecurity?.Enforced ?? false,
                Value = _autoWifiSecEnabled
            };
            CurrentProfile.DnsLeakFix = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.DnsLeakFix?.Enforced ?? false,
                Value = EnableDnsLeakFix
            };
            // The profile's trusted list is replaced by the collection's current order and
            // contents.
            CurrentProfile.TrustedWifiNetworks = WhitelistedSSIDs.Select(x => x.Value).ToList();
            CurrentProfile.TrustedWifi = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.TrustedWifi?.Enforced ?? false,
                Value = TrustedWifiNetworksToggleEnabled
            };

            CurrentProfile.ExtensiveLogsCollection = new UserProfileSetting<bool>
            {
                Enforced = CurrentProfile.ExtensiveLogsCollection?.Enforced ?? false,
                Value = EnableExtensiveLogsCollection
            };
            
            // The cache is written before the update is pushed, so both hold the same profile
            // state.
            SettingsCacheFile.Save(CurrentProfile);
            _applicationServices.UserProfileAppService.PushProfileUpdate();

            Logger.Info($"User applied settings: " + $"AlwaysOn={AlwaysOnEnabled}, " + $"ConnectOnLaunch={_connectOnLaunch}, " + $"AutoWifiSec={_autoWifiSecEnabled}, " +
                        $"DnsLeakFix={EnableDnsLeakFix}, " + $"AutomaticUpdates={AutomaticUpdates}");

            // CloseRequested is set before the message goes out, so receivers of the message see
            // the page already marked for closing.
            CloseRequested = true;

            var msg = new CloseSettingWinMessage();
            MessengerInstance.Send(msg);
        }

        protected void CallOnMainThread(Action act)
        {
            // Off the UI thread the action is queued with BeginInvoke and runs later. On the UI
            // thread it runs inline before this method returns.
            if (!_applicationDispatcher.CheckAccess())
            {
                _applicationDispatcher.BeginInvoke(act);
            }
            else
            {
                act();
            }
        }
    }
}
