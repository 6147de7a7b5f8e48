/*
 * Tracks whether the machine has a working wired link and reports each change of that state to an
 * event sink. The constructor takes a first reading and subscribes to system address-change
 * notifications. Each notification repeats the check and sends a connected or disconnected event
 * only when the result differs from the stored state, so the first reading itself is never
 * reported. Each check also refreshes currentMacAddress, while lastKnownMacAddress keeps the last
 * non-empty MAC for disconnect reports.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;

namespace LanMonitoring
{
    /// <summary>
    /// Monitors LAN (Ethernet) connectivity status and reports connection status to backend
    /// </summary>
    public class LanConnectivityMonitor
    {
        private readonly Logger logger;
        private readonly EventSink eventSink;
        private bool isLanConnected;
        private string currentMacAddress;
        private string lastKnownMacAddress; // stores last known valid MAC

        /// <summary>
        /// Initializes a new instance of the LanConnectivityMonitor class
        /// </summary>
        /// <param name="sink">The sink used for reporting events</param>
        public LanConnectivityMonitor(EventSink sink)
        {
            logger = LogManager.GetCurrentClassLogger();
            eventSink = sink;
            // The check has to run before the log line because the check is what sets
            // currentMacAddress.
            isLanConnected = CheckLanConnectivity();
            logger.Info($"Initial LAN connectivity status: {isLanConnected}, MAC: {currentMacAddress ?? "null"}");
            SubscribeToNetworkChanges();
        }

        public string GetMacAddress()
        {
            return currentMacAddress;
        }

        private void SubscribeToNetworkChanges()
        {
            try
            {
                // If subscribing fails, the error is logged and the monitor keeps only its first
                // reading.
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                logger.Info("Subscribed to network address changes for LAN monitoring");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to subscribe to network address changes");
            }
        }

        /// <summary>
        /// Internal, so it can be called directly as well as by the system event. Errors are logged
        /// and swallowed, and isLanConnected changes only together with a report attempt.
        /// </summary>
        internal void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                var connected = CheckLanConnectivity();
                if (connected != isLanConnected)
                {
                    logger.Info($"LAN connectivity changed: {isLanConnected} -> {connected}");
                    isLanConnected = connected;
                    ReportLanStatus(connected);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error handling network address change");
            }
        }

        private bool CheckLanConnectivity()
        {
            try
            {
                // Picks the first interface that is Ethernet, is up and has a non-zero gateway;
                // only that interface's MAC is recorded.
                var networkInterface = (from ni in NetworkInterfaceProvider.GetAllNetworkInterfacesWithCache()
                                 where IsConnectedEthernetInterface(ni)
                                 select ni).FirstOrDefault();
                bool flag;
                if (networkInterface != null)
                {
                    var physicalAddress = networkInterface.GetPhysicalAddress();
                    if (physicalAddress != null && physicalAddress.GetAddressBytes().Length != 0)
                    {
                        // Gives hyphen-separated hex, for example 00-1A-2B-3C-4D-5E.
                        this.currentMacAddress = BitConverter.ToString(physicalAddress.GetAddressBytes());
                        lastKnownMacAddress = currentMacAddress; // store last known valid MAC
                        this.logger.Debug("LAN connected via interface: " + networkInterface.Name + ", MAC: " + this.currentMacAddress);
                    }
                    else
                    {
                        this.currentMacAddress = null;
                        this.logger.Debug("LAN connected via interface: " + networkInterface.Name + ", but MAC address not available");
                    }
                }
                else
                {
                    this.currentMacAddress = null;
                }
                // The result depends only on finding such an interface, so a missing MAC still
                // counts as connected.
                flag = networkInterface != null;
                this.logger.Debug($"LAN connectivity check result: {flag}");
                return flag;
            }
            catch (Exception ex)
            {
                // Any failure counts as disconnected, so an error during a change check is
                // reported as a disconnect if the link was up.
                this.logger.Error(ex, "Error checking LAN connectivity");
                this.currentMacAddress = null;
                return false;
            }
        }

        private bool IsUnspecifiedAddress(IPAddress address)
        {
            if (address == null)
            {
                return true;
            }
            return address.GetAddressBytes().All((byte b) => b == 0);
        }

        /// <summary>
        /// Reports LAN connection status to backend with current MAC address
        /// Also handles disconnected status when gateway is no longer reachable
        /// </summary>
        private void ReportLanStatus(bool connected)
        {
            // With no sink nothing is sent, although the caller has already stored the new state.
            if (eventSink != null)
            {
                try
                {
                    // Use current MAC for connected, last known MAC for disconnected
                    string targetMac = connected ? currentMacAddress : lastKnownMacAddress;
                    var reportingEvent = connected
                        ? ReportingEventV2.BuildLanStatusConnectedStartSingleEvent(DateTime.UtcNow, targetMac, null)
                        : ReportingEventV2.BuildLanStatusDisconnectedStartSingleEvent(DateTime.UtcNow, targetMac, null);
                    eventSink.rBBYbYIRo74(reportingEvent);
                    logger.Info("Reported LAN " + (connected ? "Connected" : "Disconnected") + " event with MAC: " + (targetMac ?? "null"));
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to report LAN connectivity event");
                }
            }
        }

        private bool IsConnectedEthernetInterface(NetworkInterface networkInterface)
        {
            // The comparison with true turns a null from the ?. chain, such as missing IP
            // properties, into false.
            return networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet && networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.GetIPProperties()?.GatewayAddresses?.Any((GatewayIPAddressInformation g) => !this.IsUnspecifiedAddress(g.Address)) == true;
        }
    }
}
