using System.Net.NetworkInformation;
using EventReporting;
using NLog;
using DorlaTor.Core;

namespace LanMonitoring;

/// <summary>
/// Monitors LAN connectivity status and reports LanStatus events.
/// </summary>
public class LanConnectivityMonitor
{
    private readonly Logger Logger;
    private readonly EventReporterBase EventReporter;
    private bool _isLanConnected;
    private string? _lastConnectedMacAddress;
    private string? _lastDisconnectedMacAddress;

    /// <summary>
    /// Initializes a new instance of the <see cref="LanConnectivityMonitor"/> class.
    /// </summary>
    /// <param name="eventReporter">The event reporter for reporting LAN status events.</param>
    public LanConnectivityMonitor(EventReporterBase eventReporter)
    {
        Logger = LogManager.GetCurrentClassLogger();
        EventReporter = eventReporter;
        // Runs before subscribing, so the starting state is recorded without reporting an event
        // for it.
        _isLanConnected = checkLanConnectivity();
        Logger.Info($"Initial LAN connectivity status: {_isLanConnected}, MAC: {_lastConnectedMacAddress ?? "null"}");
        subscribeToNetworkStatusChanges();
    }

    /// <summary>
    /// Gets the MAC address of the connected LAN adapter.
    /// </summary>
    /// <returns>MAC address if connected, otherwise null.</returns>
    public string? GetMacAddress()
    {
        return _lastConnectedMacAddress;
    }

    /// <summary>
    /// Subscribes to network address change events to detect LAN status changes.
    /// </summary>
    private void subscribeToNetworkStatusChanges()
    {
        try
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            Logger.Info("Subscribed to network address changes for LAN monitoring");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to subscribe to network address changes");
        }
    }

    /// <summary>
    /// Handles network address change events and checks if LAN status has changed.
    /// </summary>
    internal void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        try
        {
            var isConnected = checkLanConnectivity();
            // Only a change in connected state is reported; an address change that keeps the same
            // state, even on a different adapter, reports nothing.
            if (isConnected != _isLanConnected)
            {
                Logger.Info($"LAN connectivity changed: {_isLanConnected} -> {isConnected}");
                _isLanConnected = isConnected;
                reportLanConnectivityEvent(isConnected);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error handling network address change");
        }
    }

    /// <summary>
    /// Checks if there is an active LAN (Ethernet) connection.
    /// </summary>
    /// <returns>True if LAN connection is detected, otherwise false.</returns>
    private bool checkLanConnectivity()
    {
        try
        {
            var lanInterface = NetworkInterfaceProvider.GetAllNetworkAdaptersWithCache()
                .FirstOrDefault(a => a.InterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet &&
                                    a.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                                    a.GatewayAddresses.Any(ip => !isBlankOrEmptyIp(ip)));

            if (lanInterface != null)
            {
                var physicalAddress = lanInterface.PhysicalAddress;
                if (physicalAddress != null && physicalAddress.GetAddressBytes().Length > 0)
                {
                    _lastConnectedMacAddress = BitConverter.ToString(physicalAddress.GetAddressBytes());
                    // Kept separately because the connected MAC is cleared once the link drops,
                    // while the disconnect report still needs the adapter that was last up.
                    _lastDisconnectedMacAddress = _lastConnectedMacAddress;
                    Logger.Trace($"LAN connected via interface: {lanInterface.Name}, MAC: {_lastConnectedMacAddress}");
                }
                else
                {
                    // The link counts as connected even without a MAC, but the previous
                    // disconnected MAC stays unchanged.
                    _lastConnectedMacAddress = null;
                    Logger.Trace($"LAN connected via interface: {lanInterface.Name}, but MAC address not available");
                }
            }
            else
            {
                _lastConnectedMacAddress = null;
            }

            var isConnected = lanInterface != null;
            Logger.Trace($"LAN connectivity check result: {isConnected}");
            return isConnected;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error checking LAN connectivity");
            _lastConnectedMacAddress = null;
            return false;
        }
    }

    /// <summary>
    /// Checks if an IP address is blank or empty (all zeros).
    /// </summary>
    /// <param name="ip">The IP address to check.</param>
    /// <returns>True if the IP is blank (0.0.0.0), otherwise false.</returns>
    private bool isBlankOrEmptyIp(System.Net.IPAddress ip)
    {
        if (ip == null)
        {
            return true;
        }

        // Works for IPv4 and IPv6 alike, e.g. "::" is also all zeros.
        return ip.GetAddressBytes().All(b => b == 0);
    }

    /// <summary>
    /// Reports LAN connectivity event.
    /// </summary>
    /// <param name="isConnected">True if LAN is connected, otherwise false.</param>
    private void reportLanConnectivityEvent(bool isConnected)
    {
        if (EventReporter != null)
        {
            try
            {
                var macAddress = isConnected ? _lastConnectedMacAddress : _lastDisconnectedMacAddress;
                var eventInfo = isConnected
                    ? ReportingEventV2.BuildLanStatusConnectedStartSingleEvent(DateTime.UtcNow, macAddress, null)
                    : ReportingEventV2.BuildLanStatusDisconnectedStartSingleEvent(DateTime.UtcNow, macAddress, null);

                EventReporter.ReportEvent(eventInfo);
                Logger.Info($"Reported LAN {(isConnected ? "Connected" : "Disconnected")} event with MAC: {macAddress ?? "null"}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to report LAN connectivity event");
            }
        }
    }
}
