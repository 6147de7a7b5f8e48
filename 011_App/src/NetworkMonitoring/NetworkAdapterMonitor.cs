/*
 * Forwards network connectivity changes to a notification handler through the network list manager
 * COM object. StartMonitoring finds the object's connection point for the event sink interface and
 * advises a listener whose event is wired to the handler. The connection point and the cookie that
 * Advise returns stay in fields, so StopMonitoring can unadvise with that cookie, release the COM
 * reference and detach the handler. Both methods log or print the outcome and swallow any
 * exception.
 */
using NLog;
using System;
using System.Runtime.InteropServices;
using NETWORKLIST;
using NetworkListComInterop;

namespace NetworkMonitoring
{
   public class NetworkAdapterMonitor : Monitoring.Watchers.IMonitorWatcher
   {
      static readonly Logger Log = LogManager.GetCurrentClassLogger();
      /// <summary>
      /// Identifies the Advise registration; Unadvise needs the same value to end it.
      /// </summary>
      private uint Cookie;
      private NetworkEvents.NetworkConnectionListener NlmEvents;
      private NetworkListInterfaces.IConnectionPoint ConnectionPoint;

      public void StartMonitoring(EventHandling.INotificationHandler clearDnsCache)
      {
         try
         {
            var networkListManager = new NetworkListManagerClass();
            NlmEvents = new NetworkEvents.NetworkConnectionListener();
            // The handler is attached before Advise, so the first callback already reaches it.
            NlmEvents.ConnectivityChanged += clearDnsCache.HandleEvent;

            // Casting through object lets the runtime query the COM object for the container
            // interface.
            var connectionPointContainer = (NetworkListInterfaces.IConnectionPointContainer)(object)networkListManager;
            Guid riid = typeof(NetworkListInterfaces.INetworkEventSink).GUID;
            // The connection point is looked up by the event sink interface's GUID.
            connectionPointContainer.FindConnectionPoint(ref riid, out ConnectionPoint);      // allows us to perform operations on a IConnectionPoint object
            ConnectionPoint.Advise(NlmEvents, out Cookie);
            Log.Info("Monitoring started.");
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Unexpected exception while trying to start monitoring Network adapters");
         }
      }

      public void StopMonitoring(EventHandling.INotificationHandler clearDnsCache)
      {
         try
         {
            // Stop does nothing when Start never obtained a connection point or Stop already ran.
            if (ConnectionPoint != null)
            {
               ConnectionPoint.Unadvise(Cookie);
               Marshal.ReleaseComObject(ConnectionPoint);
               ConnectionPoint = null;
               if (NlmEvents != null)
               {
                  NlmEvents.ConnectivityChanged -= clearDnsCache.HandleEvent;
                  NlmEvents = null;
               }
               Console.WriteLine("Monitoring stopped.");
            }
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Unexpected exception while trying to stop monitoring Network adapters");
         }
      }
   }
}
