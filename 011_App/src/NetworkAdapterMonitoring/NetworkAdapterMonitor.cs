/*
 * Attaches a NetworkChangeNotifier to network-list events. StartMonitoring creates the
 * NetworkListManager COM object and the notifier, and passes host.GGI2yAENEy4 to the notifier's
 * Qsckk4aeGj. It then gets the connection point for INetworkConnectionEvents and registers the
 * notifier as its sink, storing the point and cookie in fields. StopMonitoring uses those fields
 * to detach and release the point, then calls the notifier's cbjkgKbPih with the same host member.
 * Both methods log exceptions instead of throwing them.
 */
using System;
using System.Runtime.InteropServices;
using UD53vuV7F7H7dbVPkku.bJUsy4VmHjUC49v62QF;
using NLog;

namespace NetworkAdapterMonitoring
{
    public class NetworkAdapterMonitor : NetworkMonitorBase
    {
        private IConnectionPoint connectionPoint = null;
        private uint cookie;
        private NetworkChangeNotifier notifier = null;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // method to hook the COM object's events
        public void StartMonitoring(IMonitorHost host)
        {
            try
            {
                // create NLM instance
                var listManager = new NETWORKLIST.NetworkListManagerClass();
                notifier = new NetworkChangeNotifier();
                notifier.Qsckk4aeGj(host.GGI2yAENEy4);

                var icpc = (IConnectionPointContainer)listManager;
                // The events interface's GUID selects which connection point the container
                // returns.
                Guid riid = typeof(NETWORKLIST.INetworkConnectionEvents).GUID;
                icpc.KEg2V8kjgcf(ref riid, out connectionPoint);
                // The cookie returned here is the only handle StopMonitoring has for detaching
                // this sink.
                connectionPoint.cyW2VC2yuRR(notifier, out cookie);

                logger.Info("Monitoring started.");
            }
            catch (Exception e)
            {
                logger.Error(e, "Unexpected exception while trying to start monitoring Network adapters");
            }
        }

        public void StopMonitoring(IMonitorHost host)
        {
            try
            {
                // Because connectionPoint is nulled below, calling stop before start or a second
                // time does nothing.
                if (connectionPoint != null)
                {
                    connectionPoint.zSU2VxgRowD(cookie);
                    Marshal.ReleaseComObject(connectionPoint);
                    connectionPoint = null;

                    if (notifier != null)
                    {
                        notifier.cbjkgKbPih(host.GGI2yAENEy4);
                        notifier = null;
                    }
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
