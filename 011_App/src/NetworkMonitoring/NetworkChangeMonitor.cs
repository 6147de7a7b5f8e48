/*
 * Forwards Windows network-list change events to a service's NetworkChanged handler through a COM
 * connection point. StartMonitoring creates the sink, hooks up the handler and registers the sink
 * with Advise. StopMonitoring unregisters using the stored cookie and unhooks the handler. Both
 * methods log exceptions instead of throwing them.
 */
using System;
using System.Runtime.InteropServices;
using NETWORKLIST;
using NLog;

namespace NetworkMonitoring
{
    public class NetworkChangeMonitor : INetworkChangeMonitor
    {
        ComInterop.IConnectionPoint connectionPtr;
        /// <summary>
        /// Cookie returned by Advise. Unadvise needs this exact value to detach the sink.
        /// </summary>
        uint dwCookie;
        NetworkEventsSink networkEvents;

        private static readonly NLog.Logger _logger;

        static NetworkChangeMonitor()
        {
            _logger = NLog.LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Initialise and Start listening for change events
        /// </summary>
        public void StartMonitoring(ILongLivedSdpService service)
        {
            try
            {
                NetworkListManagerClass listMgr = new NetworkListManagerClass();
                networkEvents = new NetworkEventsSink();
                networkEvents.NetworkChanged += service.NetworkChanged;

                var container = (ComInterop.IConnectionPointContainer)listMgr;
                // The interface GUID selects the connection point for network connection events.
                Guid eventsGuid = typeof(INetworkConnectionEvents).GUID;
                container.FindConnectionPoint(ref eventsGuid, out connectionPtr);
                // If any earlier step throws, the later steps are skipped and connectionPtr may
                // stay null, in which case StopMonitoring does nothing.
                connectionPtr.Advise(networkEvents, out dwCookie);

                _logger.Info("Monitoring started.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected exception while trying to start monitoring Network adapters");
            }
        }

        /// <summary>
        /// Stop listening for change events
        /// </summary>
        public void StopMonitoring(ILongLivedSdpService service)
        {
            try
            {
                if (connectionPtr != null)
                {
                    connectionPtr.Unadvise(dwCookie);
                    // Releases the COM reference right after unadvising. The field is then nulled,
                    // so a repeated Stop call does nothing.
                    Marshal.ReleaseComObject(connectionPtr);
                    connectionPtr = null;
                    if (networkEvents != null)
                    {
                        networkEvents.NetworkChanged -= service.NetworkChanged;
                        networkEvents = null;
                    }

                    Console.WriteLine("Monitoring stopped.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected exception while trying to stop monitoring Network adapters");
            }
        }
    }
}
