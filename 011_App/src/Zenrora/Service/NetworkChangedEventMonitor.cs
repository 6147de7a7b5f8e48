using Checkpoint.VPN.CrossSolution.Helpers;
using System;
using System.Runtime.InteropServices;
using NETWORKLIST;

namespace Zenrora.Service
{
    /// <summary>
    /// This class uses COM interop to invoke INetworkListManager COM object.
    /// This COM object provides an interface for monitoring change in network found event.
    /// More about INetworkListManager COM object: https://docs.microsoft.com/en-us/windows/win32/api/netlistmgr/nn-netlistmgr-inetworklistmanager
    /// </summary>
    public class NetworkChangedEventMonitor
    {
        private IConnectionPoint m_NetworkConnectionEvents;
        /// <summary>
        /// Cookie returned by Advise; Unadvise needs this exact value to detach the sink.
        /// </summary>
        private uint m_NetworkListManagerEventsCookie;
        private NetworkListManagerEvents m_NetworkListManagerEvents;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Calling this again without stopping overwrites the connection point and cookie, leaving
        /// the earlier sink advised.
        /// </summary>
        public void StartMonitoring(Client GlobalClient)
        {
            try
            {
                // Get reference to the COM Object Manager
                IConnectionPointContainer connectionPointContainer =
                    (IConnectionPointContainer)new NetworkListManagerClass();

                // Create event class
                m_NetworkListManagerEvents = new NetworkListManagerEvents();

                // Connect events
                m_NetworkListManagerEvents.NetworkChangedEvent +=
                    new EventHandler(GlobalClient.RefreshNetworkDataCallback);

                // Get the object's event connection point
                Guid networkEventGuid =
                    typeof(INetworkConnectionEvents).GUID;

                // The sink is subscribed to the callback before Advise, so the first notification
                // already reaches the client.
                connectionPointContainer.FindConnectionPoint(
                    ref networkEventGuid, out m_NetworkConnectionEvents);

                // Advise of network events using event sink
                m_NetworkConnectionEvents.Advise(
                    m_NetworkListManagerEvents, out m_NetworkListManagerEventsCookie);

                logger.Info("Monitoring started.");
            }
            catch (Exception e)
            {
                // Failures are logged, not thrown, so the caller cannot tell whether monitoring is
                // active.
                logger.Error(e, "Unexpected exception while trying to start monitoring Network adapters");
            }
        }
        /// <summary>
        /// Does nothing unless StartMonitoring got a connection point; the event sink is cleared
        /// only on that path.
        /// </summary>
        public void StopMonitoring(Client GlobalClient)
        {
            try
            {
                // Check if monitoring is on
                if (m_NetworkConnectionEvents != null)
                {
                    // Unadvise monitoring
                    m_NetworkConnectionEvents.Unadvise(m_NetworkListManagerEventsCookie);
                    
                    // Release object
                    Marshal.ReleaseComObject(m_NetworkConnectionEvents);
                    // Clearing the field makes a second StopMonitoring call a no-op and lets
                    // StartMonitoring assign a fresh connection point afterwards.
                    m_NetworkConnectionEvents = null;

                    // Unsubscribe event
                    if (m_NetworkListManagerEvents != null)
                    {
                        // A new delegate over the same target and method compares equal, so this
                        // removes the handler added in StartMonitoring, provided the same client
                        // is passed.
                        m_NetworkListManagerEvents.NetworkChangedEvent -=
                            new EventHandler(GlobalClient.RefreshNetworkDataCallback);
                        m_NetworkListManagerEvents = null;
                    }
                    // Unlike the start message, this goes to the console, not to the logger.
                    Console.WriteLine("Monitoring stopped.");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Unexpected exception while trying to stop monitoring Network adapters");
            }
        }
    }
    
}
