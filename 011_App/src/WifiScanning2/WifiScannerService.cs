/*
 * Tracks whether the machine has a connected Wi-Fi network, reports Connected and Disconnected
 * events to an optional event reporter and raises ConnectionStatusChanged on each change. The
 * constructor records the starting status, plus the SSID and MAC if already connected, and then
 * subscribes to the operating system's NetworkStatusChanged notification. Each notification
 * re-queries WinRT for a connected WLAN profile and passes the resulting status to
 * UpdateWifiStatus, which acts only when it differs from the stored status. The access-point list
 * holds at most one entry, and the SSID and MAC cached at connect time are reused for the
 * disconnect report. Dispose detaches the notification handler.
 */
using System.Runtime.InteropServices;
using EventReporting;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.Ipc.Service;
using EventReporters = DorlaTor.Core.EventReporters;

namespace WifiScanning2;

/// <summary>
/// Windows WiFi scanner service using the Windows.Networking.Connectivity API.
/// Provides events for WiFi connection status changes (Connected / Disconnected).
/// </summary>
public class WifiScannerService : IWifiScannerSvc, IDisposable
{
    private readonly Logger Logger;
    private readonly EventReporterBase EventReporter;
    /// <summary>
    /// Serializes the compare-and-set of CurrentWifiStatus and the cached SSID and MAC inside
    /// UpdateWifiStatus.
    /// </summary>
    private readonly object _statusLock = new();

    /// <summary>
    /// Backing delegate behind the explicit add and remove accessors, so UpdateWifiStatus can
    /// invoke subscribers directly.
    /// </summary>
    private EventHandler<WifiStatusEventArgs>? _connectionStatusChanged;
    /// <summary>
    /// Values seen at the last connect, or at start-up if already connected; they are reported with
    /// the next disconnect.
    /// </summary>
    private string? _connectedSsid;
    private string? _connectedMacAddress;

    /// <inheritdoc />
    public event EventHandler<WifiStatusEventArgs>? ConnectionStatusChanged
    {
        add => _connectionStatusChanged += value;
        remove => _connectionStatusChanged -= value;
    }

    /// <inheritdoc />
    public WifiStatus CurrentWifiStatus { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="WifiScannerService"/> class.
    /// Checks the current WiFi status and subscribes to network status changes.
    /// </summary>
    /// <param name="eventReporter">The event reporter, or null if reporting is not needed.</param>
    public WifiScannerService(EventReporterBase? eventReporter)
    {
        Logger = LogManager.GetCurrentClassLogger();
        // May be null; UpdateWifiStatus checks for that before reporting, while status tracking
        // and the event still work.
        EventReporter = eventReporter;

        // A failure here is logged and swallowed; if it happens before the subscription line, the
        // instance keeps its initial status and gets no change notifications.
        try
        {
            // Check initial WiFi status
            var initialStatus = GetInitialWifiStatus();
            CurrentWifiStatus = initialStatus;
            // The starting status is stored without reporting an event, so only later changes
            // produce reports.
            if (initialStatus == WifiStatus.Connected)
            {
                _connectedSsid = GetConnectedSsid();
                _connectedMacAddress = GetWifiMacAddress();
            }

            // Subscribe to network status changes
            Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to initialize WifiScannerSvc");
        }
    }

    /// <summary>
    /// Checks if there is currently a connected WiFi network.
    /// </summary>
    protected WifiStatus GetInitialWifiStatus()
    {
        try
        {
            var accessPoints = GetAccessPoints();
            // Only connected entries are ever returned by GetAccessPointsCore, so this is
            // effectively a non-empty check; an exception, for example from an override, counts as
            // Disconnected.
            return accessPoints.Any(ap => ap.IsConnected) ? WifiStatus.Connected : WifiStatus.Disconnected;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Error checking initial WiFi status");
            return WifiStatus.Disconnected;
        }
    }

    /// <inheritdoc />
    public List<WifiAccessPoint> GetAccessPoints()
    {
        return GetAccessPointsCore();
    }

    /// <inheritdoc />
    public Task<List<WifiAccessPoint>> GetAccessPointsAsync()
    {
        // Runs the blocking WinRT wait on a thread-pool thread, so the caller is not blocked.
        return Task.Run(GetAccessPointsCore);
    }

    /// <summary>
    /// Gets the connected WiFi access point using Windows.Networking.Connectivity API.
    /// </summary>
    protected virtual List<WifiAccessPoint> GetAccessPointsCore()
    {
        try
        {
            // Blocks on the WinRT operation; GetAwaiter().GetResult() rethrows the original
            // exception instead of an AggregateException, and any failure becomes an empty list,
            // which callers treat as Disconnected.
            var connected = getConnectedAccessPointViaWinRtAsync().GetAwaiter().GetResult();
            return connected != null ? new List<WifiAccessPoint> { connected } : new List<WifiAccessPoint>();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "GetConnectedAccessPointViaWinRtAsync failed");
            return new List<WifiAccessPoint>();
        }
    }

    private async System.Threading.Tasks.Task<WifiAccessPoint?> getConnectedAccessPointViaWinRtAsync()
    {
        // The filter limits results to WLAN profiles that are connected right now.
        var profiles = await Windows.Networking.Connectivity.NetworkInformation
            .FindConnectionProfilesAsync(new Windows.Networking.Connectivity.ConnectionProfileFilter
            {
                IsWlanConnectionProfile = true,
                IsConnected = true
            });

        if (profiles == null || profiles.Count == 0)
            return null;

        // The first profile with WLAN details and a non-empty SSID wins; later profiles are never
        // examined.
        foreach (var profile in profiles)
        {
            var wlanDetails = profile.WlanConnectionProfileDetails;
            if (wlanDetails == null)
                continue;

            var ssid = wlanDetails.GetConnectedSsid();
            if (string.IsNullOrEmpty(ssid))
                continue;

            // Missing security settings fall back to Unknown, which the default arm of
            // MapAuthAlgorithm turns into None, making IsSecure false.
            var auth = profile.NetworkSecuritySettings?.NetworkAuthenticationType
                       ?? Windows.Networking.Connectivity.NetworkAuthenticationType.Unknown;
            var dot11Auth = MapAuthAlgorithm(auth);

            return new WifiAccessPoint
            {
                SSID = ssid,
                IsConnected = true,
                IsSecure = dot11Auth != Dot11AuthAlgorithm.None,
                HasProfile = true,
                AuthAlgorithm = dot11Auth
            };
        }

        return null;
    }

    protected static Dot11AuthAlgorithm MapAuthAlgorithm(Windows.Networking.Connectivity.NetworkAuthenticationType auth)
    {
        // Unlisted values, including Unknown, map to None. For example, RsnaPsk becomes WPA2PSK,
        // so the access point is marked secure.
        return auth switch
        {
            Windows.Networking.Connectivity.NetworkAuthenticationType.None =>
                Dot11AuthAlgorithm.None,
            Windows.Networking.Connectivity.NetworkAuthenticationType.Open80211 =>
                Dot11AuthAlgorithm.None,
            Windows.Networking.Connectivity.NetworkAuthenticationType.SharedKey80211 =>
                Dot11AuthAlgorithm.SharedKey,
            Windows.Networking.Connectivity.NetworkAuthenticationType.Wpa =>
                Dot11AuthAlgorithm.WPA,
            Windows.Networking.Connectivity.NetworkAuthenticationType.WpaPsk =>
                Dot11AuthAlgorithm.WPAPSK,
            Windows.Networking.Connectivity.NetworkAuthenticationType.WpaNone =>
                Dot11AuthAlgorithm.WPANONE,
            Windows.Networking.Connectivity.NetworkAuthenticationType.Rsna =>
                Dot11AuthAlgorithm.WPA2,
            Windows.Networking.Connectivity.NetworkAuthenticationType.RsnaPsk =>
                Dot11AuthAlgorithm.WPA2PSK,
            Windows.Networking.Connectivity.NetworkAuthenticationType.Ihv =>
                Dot11AuthAlgorithm.IHVStart,
            _ =>
                Dot11AuthAlgorithm.None
        };
    }

    /// <summary>
    /// Handles network status changes and raises events when WiFi status changes.
    /// </summary>
    protected void OnNetworkStatusChanged(object? sender)
    {
        try
        {
            // GetInitialWifiStatus is reused here as a query of the current status.
            var newStatus = GetInitialWifiStatus();
            UpdateWifiStatus(newStatus);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "OnNetworkStatusChanged failed");
        }
    }

    /// <inheritdoc />
    public string? GetWifiMacAddress()
    {
        try
        {
            // Takes the first wireless adapter that is up; if there are several, the others are
            // ignored.
            var wifiInterface = NetworkInterfaceProvider.GetAllNetworkAdaptersWithCache()
                .FirstOrDefault(a => a.InterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 &&
                                    a.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);

            if (wifiInterface?.PhysicalAddress == null)
                return null;

            // BitConverter.ToString writes hyphen-separated hex pairs, so bytes 0x0A and 0x1B
            // become "0A-1B".
            return BitConverter.ToString(wifiInterface.PhysicalAddress.GetAddressBytes());
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error getting WiFi MAC address");
            return null;
        }
    }

    /// <inheritdoc />
    public string? GetConnectedSsid()
    {
        try
        {
            var accessPoints = GetAccessPoints();
            // GetAccessPoints holds at most one entry, so this returns that entry's SSID, or null
            // when the list is empty.
            return accessPoints?.FirstOrDefault(ap => ap.IsConnected)?.SSID;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error getting connected WiFi SSID");
            return null;
        }
    }

    /// <summary>
    /// Updates the WiFi status, raising the ConnectionStatusChanged event if changed.
    /// </summary>
    protected void UpdateWifiStatus(WifiStatus newStatus)
    {
        string? ssid;
        string? macAddress;

        // Checking and storing the status under one lock means two notifications carrying the same
        // new status produce a single report and event.
        lock (_statusLock)
        {
            if (CurrentWifiStatus == newStatus)
            {
                return;
            }

            CurrentWifiStatus = newStatus;

            // Cache SSID and MAC on connect; use cached values on disconnect
            if (newStatus == WifiStatus.Connected)
            {
                // Both lookups query the system again while the lock is held, so a connect takes
                // as long as a WinRT profile query plus an adapter lookup.
                ssid = GetConnectedSsid();
                macAddress = GetWifiMacAddress();
                _connectedSsid = ssid;
                _connectedMacAddress = macAddress;
            }
            else
            {
                // On disconnect the adapter and SSID are already gone, so the values cached at the
                // last connect are reported instead; both are null if no connection was seen at or
                // since start-up.
                ssid = _connectedSsid;
                macAddress = _connectedMacAddress;
            }
        }

        // Report connectivity event
        if (EventReporter != null)
        {
            // Reporting runs outside the lock, and a reporting failure is only logged, so
            // subscribers are still notified.
            try
            {
                DorlaTor.Core.EventReporter.ReportingEvent eventInfo = newStatus == WifiStatus.Connected
                    ? EventReporters.ReportingEventV2.BuildWifiStatusConnectedStartSingleEvent(DateTime.UtcNow, macAddress, ssid)
                    : EventReporters.ReportingEventV2.BuildWifiStatusDisconnectedStartSingleEvent(DateTime.UtcNow, macAddress, ssid);
                EventReporter.ReportEvent(eventInfo);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to report WiFi {newStatus} event");
            }
        }

        // Raise event
        _connectionStatusChanged?.Invoke(this, new WifiStatusEventArgs(newStatus));
    }

    /// <summary>
    /// Disposes the WifiScannerSvc and unsubscribes from network status changes.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // After removal, OS notifications no longer reach UpdateWifiStatus; existing
            // ConnectionStatusChanged subscribers are left attached.
            Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to unsubscribe NetworkStatusChanged");
        }
    }
}
