/*
 * Holds the MainPageVm handlers that its commands, timers and window events call: page switching
 * through SelectedPageIndex, the connect and network-change flows, the quick access, networks and
 * notification windows, support links and troubleshooting. Most handlers change view-model state
 * and then raise CanExecuteChanged or PropertyChanged so WPF bindings query again. The canConnect
 * flag goes with the Connect command, and canChangeNetwork goes with
 * NavigateToLocationPageCommand. Connecting runs through ConnectImpl, ConnectVpn or the VPN
 * service client's SelectNetwork, and when an upgrade is suggested these flows either close quick
 * access or run the upgrade command. LocationsFilteredSource is created the first time a refresh
 * needs it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrowserLauncher;
using CompletionSignals;
using GalaSoft.MvvmLight.Command;
using DorlaTor.Messages;
using Reporting;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Languages;
using DorlaTor.Views;
using DorlaTor.Views.QuickAccess;
using WindowDiagnostics;
#nullable disable warnings

namespace DorlaTor.ViewModel;
using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here

public partial class MainPageVm : SupportViewModelBase, IMainPageHost, IVpnSvcCallback
{
    /// <summary>
    /// Raises CanExecuteChanged on Connect so bound controls check it again, then tells bindings
    /// that AreChannelsRestoring and IsInternetAccessible may have changed; neither property is set
    /// here.
    /// </summary>
    private void RefreshCommandStates()
    {
        Connect.RaiseCanExecuteChanged();
        this.RaisePropertyChanged("AreChannelsRestoring");
        this.RaisePropertyChanged("IsInternetAccessible");
    }

    /// <summary>
    /// Waits two seconds without holding the UI, then hides the feedback through the application
    /// dispatcher; Invoke runs HideFeedback there, so both flags change on the dispatcher thread
    /// whatever thread the continuation resumed on.
    /// </summary>
    private async Task HideFeedbackAfterDelay()
    {
        await Task.Delay(2000);
        _applicationDispatcher.Invoke(HideFeedback);
    }

    private void HideFeedback()
    {
        IsFeedbackVisible = false;
        IsFeedbackVisibleChanging = false;
    }

    /// <summary>
    /// Creates the filtered locations source on first use, then refreshes its view so the filter
    /// and sort apply again; the null-conditional refresh does nothing if
    /// Init_LocationsFilteredSource returned null or the source has no view. RefreshLocationsFilter
    /// below takes the same steps.
    /// </summary>
    private void RefreshLocationsFilterSource()
    {
        if (LocationsFilteredSource == null)
        {
            LocationsFilteredSource = Init_LocationsFilteredSource();
        }
        LocationsFilteredSource?.View?.Refresh();
    }

    private void UpdateLocationsAndQuickAccess()
    {
        if (LocationsFilteredSource == null)
        {
            LocationsFilteredSource = Init_LocationsFilteredSource();
        }
        LocationsFilteredSource?.View?.Refresh();
        // IsNetworkListEmpty follows the count of _locationsVm, not the filtered view, so a filter
        // that hides every row does not mark the list empty.
        IsNetworkListEmpty = _locationsVm.Count == 0;
        // Quick access entries are rebuilt only when at least one of them names a LocationId no
        // longer in _locationsVm; for example, quick access ids {3, 7} checked against locations
        // {3, 5} finds 7 missing and calls UpdateQuickAccessLocations.
        if (QuickAccessLocations.Any(IsLocationMissing))
            UpdateQuickAccessLocations();

    }

    /// <summary>
    /// Matching uses LocationId only, so a location replaced by a new object with the same id still
    /// counts as present; each call scans all of _locationsVm.
    /// </summary>
    private bool IsLocationMissing(LocationVm x)
    {
        return !_locationsVm.Select(location => location.LocationId).Contains(x.LocationId);
    }

    private void RefreshConnectCommand()
    {
        Connect.RaiseCanExecuteChanged();
    }

    private void RefreshLocationsFilter()
    {
        if (LocationsFilteredSource == null)
        {
            LocationsFilteredSource =Init_LocationsFilteredSource();
        }
        LocationsFilteredSource?.View?.Refresh();
    }

    private void UpdateTimeConnected()
    {
        TimeConnected = timerLabel.GetDisplay();
    }

    private void SelectFirstLocationIfNone()
    {
        // A location is picked only when none is selected and at least one exists; with an empty
        // list SelectedConfiguration stays null.
        if (SelectedConfiguration == null && LocationsVm.Any())
        {
            SelectNewLocation();
        }
    }

    private void RaiseNetworkPropertiesChanged()
    {
        this.RaisePropertyChanged("PrivateDnsEnabledOnSelectedLocation");
        this.RaisePropertyChanged("SplitTunnelingEnabledOnSelectedLocation");
        this.RaisePropertyChanged("DnsFilteringEnabledOnSelectedLocation");
        this.RaisePropertyChanged("QuickAccessPrivateNetworksVisible");
        this.RaisePropertyChanged("QuickAccessPublicNetworksVisible");
    }

    private void ResetPageIfStatisticsHidden()
    {
        // Index 4 is the page ShowStatisticsPage selects; if that page is showing when it becomes
        // hidden, the selection falls back to index 0.
        if (SelectedPageIndex == 4 && !StatisticsPageVisible)
            SelectedPageIndex = 0;
    }

    private void DisableConnect()
    {
        // The flag change is followed by CanExecuteChanged; without that raise, bound controls
        // keep their old enabled state until something else makes them check again.
        canConnect = false;
        Connect.RaiseCanExecuteChanged();
    }

    private void EnableConnect()
    {
        canConnect = true;
        Connect.RaiseCanExecuteChanged();
    }

    private void ShowHomePage()
    {
        SelectedPageIndex = 0;
    }

    private void ShowLocationsPage()
    {
        SelectedPageIndex = 1;
    }

    private void ShowPageThree()
    {
        SelectedPageIndex = 3;
    }

    private void ShowStatisticsPage()
    {
        SelectedPageIndex = 4;
    }

    private void ShowSettingsPage()
    {
        SelectedPageIndex = 2;
    }

    private void MinimizeMainWindow()
    {
        _application.MainWindow.WindowState = WindowState.Minimized;
    }
    private void HideQuickAccess()
    {
        _appCommands.HideQuickAccessWindow();
    }

    private void CloseMainWindow()
    {
        // Logs the window state before hiding, so the entry records the state the user closed
        // from; the window is hidden first and then closed.
        Logger.Info("User requested closing the main window from the main page. " + WindowStateReader.DescribeWindowState());
        _application.MainWindow.Hide();
        _application.MainWindow.Close();
    }

    private void OnCloseQuickAccessWindowCommand()
    {
        CloseQuickAccessWindowCommandImpl();
    }

    private void CloseNotificationWindow(int index)
    {
        _appCommands.CloseNotificationWindow(index);
    }

    public void ShowTroubleshootingError()
    {
            // Builds a top notification whose button runs troubleshooting again and whose second
            // link carries the MailTo resource followed by the skin's support email; ResetCommand
            // clears it through ResetTopNotification. Only TopNotification is set here.
            this.TopNotification = new TopNotification
        {
            Title = Resources.Troubleshooting_Stopped_Title,
            Command = RunTroubleshootingCommand,
            CommandTitle = Resources.Try_Again_Button,
            MessagePt1 = Resources.Data_Collection_Failed_Message,
            Link2Text = Resources.Support_Team_Help_Link,
            CommandParam2 = Resources.MailTo + _skinManager.SupportEmail,
            ResetCommand = new RelayCommand(ResetTopNotification)
        };
    }

    private void ShowNetworksWindow(bool isPublic)
    {
        QuickAccessWindow qaw = _appCommands._quickAccessWindow;
        // The networks list is owned by the quick access window, kept off the taskbar, and starts
        // 10 units right of its right edge; for example Left 100 and Width 300 give Left 410.
        NetworksWindow networksWindow = new NetworksWindow
        {
            Owner = qaw,
            Left = qaw.Left + qaw.Width + 10,
            ShowInTaskbar = false
        };
        // Finds the button that opened the list by name and converts its top-left corner into
        // coordinates inside the quick access window; if the button is not found, the result is
        // null.
        Point? buttonOffset = ((Button)qaw.FindName(isPublic ? "btnPublicNetworks" : "btnPrivateNetworks"))?.TransformToAncestor(qaw).Transform(new Point(0, 0));
        double top = qaw.Top;
        double? buttonTop;
        buttonTop = buttonOffset.HasValue ? new double?(buttonOffset.GetValueOrDefault().Y) : new double?();
        double? windowTop;
        windowTop = buttonTop.HasValue ? new double?(top + buttonTop.GetValueOrDefault()) : new double?();
        // Lines the list's top up with the button: a quick access Top of 200 plus a button offset
        // of 50 gives 250. If the button was not found, Top falls back to -16.
        networksWindow.Top = windowTop.GetValueOrDefault(-16);
        if (isPublic)
            PublicNetworksWindowVisible = true;
        else
            PrivateNetworksWindowVisible = true;
        networksWindow.Closed += OnNetworksWindowClosed;
        networksWindow.WindowStartupLocation = WindowStartupLocation.Manual;
        // The query is deferred, so the filter by IsSharedLocation and the ordering by Name run
        // when the window enumerates Networks, using LocationsVm as it is at that time.
        networksWindow.Networks = from x in LocationsVm
                                   where x.IsSharedLocation == isPublic
                                   orderby x.Name
                                   select x;

        // Show is wrapped in DisableClosing and EnableClosing on the quick access window, so that
        // switch is off only while the new window opens.
        qaw.DisableClosing();
        networksWindow.Show();
        qaw.EnableClosing();


        // The position is corrected after Show because ActualHeight and ActualWidth are measured
        // only once the window is laid out. A list that runs past the monitor bottom is moved up
        // to end 16 above it, for example bottom 1040, Top 900 and height 300 give Top 724; one
        // that runs past the right edge moves to the left of quick access with the same 10 gap.
        // With no monitor point nothing is corrected.
        var point = getMonitorRightBottomForQaWindow();
        if (point.HasValue)
        {
            if (networksWindow.Top + networksWindow.ActualHeight > point.Value.Y)
            {
                networksWindow.Top = point.Value.Y - networksWindow.ActualHeight - 16;
            }
            if (networksWindow.Left + networksWindow.ActualWidth > point.Value.X)
            {
                networksWindow.Left = qaw.Left - networksWindow.ActualWidth - 10;
            }
        }
    }

    private void OnNetworksWindowClosed(object sender, EventArgs args)
    {
            // Clears both flags, whichever list was opened.
            PublicNetworksWindowVisible = false;
            PrivateNetworksWindowVisible = false;
    }

    private void ShowSettingsFromQuickAccess()
    {
        // Closes quick access, then selects index 2, the same index ShowSettingsPage sets.
        CloseQuickAccessAndShowMain();
        SelectedPageIndex = 2;
    }

    private void ConnectOrConfirmTrustedNetwork()
    {
        // When an upgrade is suggested, the connect request only closes quick access. Otherwise,
        // with trusted network handling on and the VPN disconnected, connecting waits for the
        // user's confirmation, and ConnectAfterTrustConfirmed then runs ConnectImpl; in every
        // other case ConnectImpl runs at once.
        if (!IsUpgradeSuggested)
        {
            if (TrustedNetworkEnabledAndConnected && ConnectionState == VPNConnectionState.Disconnected)
            {
                ShowTrustedNetworkConfirmation(ConnectAfterTrustConfirmed);
                return;
            }
            ConnectImpl("InitCommands");
            return;
        }
        CloseQuickAccessWindowCommandImpl();
    }

    private void ConnectAndNavigate()
    {
        // Unlike ConnectOrConfirmTrustedNetwork, this path asks for no trusted-network
        // confirmation and runs the upgrade command, not a quick access close, when an upgrade is
        // suggested.
        if (!IsUpgradeSuggested)
        {
            ConnectImpl("InitCommands");
            _navigationService.Navigate<MainPage>();
            return;
        }
        UpgradeCommandImpl();
    }

    private void ChangeSelectedNetwork(object locVmObj)
    {
        // Anything that is not a LocationVm is ignored before any state changes.
        if (locVmObj is not LocationVm locVm)
        {
            return;
        }

        // Network changes stay blocked until AllowChangeNetwork sets canChangeNetwork back to
        // true; the raise makes controls bound to NavigateToLocationPageCommand check it again.
        canChangeNetwork = false;
        NavigateToLocationPageCommand.RaiseCanExecuteChanged();
        _navigationService.Navigate<MainPage>();
        ReportingEvent reportingEvent = ReportingEvent.BuildNetworkEvent("network|choose_network", locVm.LocationId, locVm.Name, SelectedProtocol.ToString()).WithLabel("Change Network");
        // The event is reported without awaiting, so the switch does not wait for reporting.
        EventReporting.ReportEventAsync(reportingEvent, awaitExecution: false);
        VPNConnectionState connectionState = ConnectionState;
        if (connectionState == VPNConnectionState.Disconnected)
        {
            // While disconnected, the choice is stored and added to the last connections before
            // connecting starts.
            SelectConfiguration(locVm);
            UpdateLastConnections(locVm);
            if (!IsUpgradeSuggested)
            {
                if (TrustedNetworkEnabledAndConnected)
                {
                    ShowTrustedNetworkConfirmation(ConnectVpnAfterTrustConfirmed);
                }
                else
                {
                    ConnectVpn("InitCommands");
                }
            }
            else
            {
                CloseQuickAccessWindowCommandImpl();
            }
        }
        else if ((!IsUpgradeSuggested || connectionState.IsAnyOf(VPNConnectionState.Connecting, VPNConnectionState.WaitingForNetwork, VPNConnectionState.Reconnecting)) && locVm != SelectedConfiguration)
        {
            // When not disconnected, picking a different location goes through the service: the
            // state becomes Disconnecting and SelectNetwork gets the id and whether it is the
            // automatic location. When an upgrade is suggested, this happens only in Connecting,
            // WaitingForNetwork or Reconnecting, so for example Connected with an upgrade
            // suggested, or picking the current location, changes nothing here.
            ConnectionState = VPNConnectionState.Disconnecting;
            _vpnSvcClient.SelectNetwork((locVm.LocationId, locVm is AutomaticLocationVm));
        }
    }

    private void ConnectVpnAfterTrustConfirmed()
    {
        ConnectVpn("InitCommands");
    }

    private void ShowLocationsPageDirect()
    {
        SelectedPageIndex = 1;
    }

    /// <summary>
    /// Reads canChangeNetwork, which ChangeSelectedNetwork clears and AllowChangeNetwork sets.
    /// </summary>
    private bool CanChangeNetwork() => canChangeNetwork;

    private void ShowNetworkSettings()
    {
        SelectedPageIndex = 2;
        var settingsPageVm = _appContext.SettingsPageVm;
        // If SettingsPageVm does not exist yet, only the page index changes and the settings tab
        // stays as it was.
        if (settingsPageVm != null)
        {
            settingsPageVm.SettingsSelectedIndex = SettingsPageVm.SETTINGS_NETWORK;
        }
    }

    private void CloseQuickAccess()
    {
        _appCommands.CloseQuickAccessWindow();
    }

    private void LoadGlobalConfig()
    {
        // Runs the async load on a thread-pool thread and blocks the caller until it finishes, so
        // its awaits do not need the caller's synchronization context; GetResult throws the
        // original exception, not an AggregateException.
        Task.Run(LoadGlobalConfigAsync).GetAwaiter().GetResult();
    }

    private void OnTroubleshootingClosing(object sender, CancelEventArgs args)
    {
        IsShaded = false;
    }

    private void OnQuickAccessClosing(object sender, CancelEventArgs args)
    {
        IsShaded = false;
    }

    private void MarkConnectAllowed()
    {
        canConnect = true;
        Connect.RaiseCanExecuteChanged();
    }

    private void RaiseConnectAndNetworkProperties()
    {
        Connect?.RaiseCanExecuteChanged();
        this.RaisePropertyChanged("PrivateDnsEnabledOnSelectedLocation");
        this.RaisePropertyChanged("SplitTunnelingEnabledOnSelectedLocation");
        this.RaisePropertyChanged("DnsFilteringEnabledOnSelectedLocation");
        this.RaisePropertyChanged("QuickAccessPrivateNetworksVisible");
        this.RaisePropertyChanged("QuickAccessPublicNetworksVisible");
    }

    private void OnWslMtuCheck()
    {
        WarnIfWslMtuIsTooHigh();
    }

    private void UpdateTaskbarIconState()
    {
        var taskbarIconVm = WpfApplication.GetInstance()?.GetTaskbarIconVm();
        // The state is copied to the taskbar icon only when the application instance and its
        // taskbar view model exist; the Connect refresh and the IsKillSwitchOverlayVisible
        // notification happen either way.
        if (taskbarIconVm != null)
        {
            taskbarIconVm.ConnectionState = ConnectionState;
        }
        Connect.RaiseCanExecuteChanged();
        this.RaisePropertyChanged("IsKillSwitchOverlayVisible");
    }

    private void CloseAllNotificationWindows()
    {
        _appCommands.CloseAllOfNotificationWindow();
    }

    private void EnableConnectFlag()
    {
        canConnect = true;
        Connect.RaiseCanExecuteChanged();
    }

    private void PublishConnectionStateOnTick(object st)
    {
        // Sends the current ConnectionState to messenger recipients of ConnectionStateMessage; the
        // object argument is not used. PublishConnectionStateOnTimer below sends the same message.
        base.MessengerInstance.Send(new ConnectionStateMessage
        {
            ConnectionState = ConnectionState
        });
    }

    private void PublishConnectionStateOnTimer(object st)
    {
        base.MessengerInstance.Send(new ConnectionStateMessage
        {
            ConnectionState = ConnectionState
        });
    }

    private void AllowChangeNetwork()
    {
        canChangeNetwork = true;
        NavigateToLocationPageCommand.RaiseCanExecuteChanged();
    }

    private async CompletionSignal UpdateTaskbarTooltipAsync()
    {
        // There is no await, so the tooltip is set before the signal is returned.
        TaskbarIconTooltip = _skinManager.AppDispNameShort;
    }

    private void RefreshConnectAndNavigate()
    {
        Connect.RaiseCanExecuteChanged();
        NavigateToLocationPageCommand.RaiseCanExecuteChanged();
    }

    private void DisconnectForUpgrade()
    {
        // Passes the current state and a caller tag string to DisconnectVpn.
        DisconnectVpn(ConnectionState, "SetUpgradeSuggestedIfForced");
    }

    private void ShowTopNotificationOne()
    {
        // Passes TopNotification with showIfQuickAccessUiActive true and showIfMainWindowActive
        // false; ShowTopNotificationTwo through Seven make the same call.
        _appCommands.ShowNotificationWindow(this.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);
    }

    private void ShowTopNotificationTwo()
    {
        _appCommands.ShowNotificationWindow(this.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);
    }

    private void ShowTopNotificationThree()
    {
        _appCommands.ShowNotificationWindow(this.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);
    }

    private void ShowTopNotificationFour()
    {
        _appCommands.ShowNotificationWindow(this.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);
    }

    private RelayCommand<string> CreateUrlCommand()
    {
        // The can-execute check refuses null, so this command never hands HandleNotificationLink a
        // null url.
        return new RelayCommand<string>(HandleNotificationLink, (string x) => x != null);
    }

    private void HandleNotificationLink(string url)
    {
        if (url.StartsWith("mailto:"))
        {
            // Mailto links are opened with shell execution so the system's registered mail handler
            // takes them; without UseShellExecute, Process.Start would try to run the text as a
            // program.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        else if (url.StartsWith("update:"))
        {
            // Links with the "update:" prefix start the upgrade and open nothing; any other text
            // goes to BrowserLink.
            UpgradeCommandImpl();
        }
        else
        {
            BrowserLink.OpenUrl(url);
        }
    }

    private void ShowTopNotificationFive()
    {
        _appCommands.ShowNotificationWindow(this.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);
    }

    private void ShowTopNotificationSix()
    {
        _appCommands.ShowNotificationWindow(this.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);
    }

    private void ShowTopNotificationSeven()
    {
        _appCommands.ShowNotificationWindow(this.TopNotification, showIfQuickAccessUiActive: true, showIfMainWindowActive: false);

    }

    private async void RestartAgentFireAndForget()
    {
        // Lets synchronous callers start RestartAgentAsync without waiting for it.
        await RestartAgentAsync();
    }

    private void ConnectAfterTrustConfirmed()
    {
        ConnectImpl("InitCommands");
    }

    private void OpenUserGuides()
    {
        // Reports the visit without awaiting, then opens the knowledge base URL from the web API
        // config.
        EventReporting.ReportEventAsync(ReportingEvent.BuildEvent("Knowledge Base", "support|user_guides|enter"), awaitExecution: false);
        _browser.OpenUrl(WebApi.AppConfig.KnowledgeBaseUrl);
    }

    private void OpenLiveChat()
    {
        EventReporting.ReportEventAsync(ReportingEvent.BuildEvent("Chat", "support|chat|start"), awaitExecution: false);
        string liveChatUrl = WebApi.AppConfig.LiveChatUrl;
        // A null or empty configured URL falls back to a built-in address.
        if (string.IsNullOrEmpty(liveChatUrl))
        {
            liveChatUrl = "https://support.example/live-chat";
        }

        string appVersion = _applicationInfo.CurrentAppVersion.ToString();
        Version version = Environment.OSVersion.Version;

        // Adds the app and OS versions as a query string; for example app 1.2.3 on OS 10.0.19045.0
        // gives "?version=1.2.3&os_version=", then OsPlatformPrefix, an underscore and
        // "10.0.19045.0".
        liveChatUrl += $"?version={appVersion}&os_version={Utils.OsPlatformPrefix}_{version}";
        _browser.OpenUrl(liveChatUrl);
    }

    private void RunTroubleshooting()
    {
        EventReporting.ReportEventAsync(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_start"), awaitExecution: false);
        // The main window stays shaded while the modal troubleshooting dialog is open; ShowDialog
        // blocks until the dialog closes, and the shade is then cleared.
        IsShaded = true;
        TroubleshootingWindow troubleshootingWindow = new TroubleshootingWindow
        {
            Owner = _application.MainWindow
        };
        bool? dialogResult = troubleshootingWindow.ShowDialog();
        // The error notification appears only when the dialog returned false, not null, and left
        // an Error set; a true result, or an error-free close, shows nothing.
        if (dialogResult.GetValueOrDefault() == false && dialogResult.HasValue && troubleshootingWindow.Error != null)
        {
            ShowTroubleshootingError();
        }

        IsShaded = false;
    }

    private async Task LoadGlobalConfigAsync()
    {
        var globalConfig = await _applicationServices.GetGlobalConfig();
        // A null config leaves PreSharedKey unchanged.
        if (globalConfig != null)
        {
            PreSharedKey = globalConfig.TrueAlwaysOnConfirmationPresharedKey;
        }
    }
}
