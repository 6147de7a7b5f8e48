/*
 * Acts as the network list manager's event sink. It re-raises each connectivity callback as a
 * plain ConnectivityChanged event, dropping the connection id and connectivity value, and ignores
 * property changes.
 */
using NLog;
using NETWORKLIST;
using System;

namespace NetworkEvents
{
   public class NetworkConnectionListener : NetworkListInterfaces.INetworkEventSink
   {
      static readonly Logger Log = LogManager.GetCurrentClassLogger();
      public event EventHandler ConnectivityChanged;

      public void NetworkConnectionConnectivityChanged(Guid connectionId, NetworkListInterfaces.NetworkConnectivity connectivity)
      {
         ConnectivityChanged(this, EventArgs.Empty);
      }

      public void NetworkConnectionPropertyChanged(Guid connectionId, NetworkListInterfaces.NetworkConnectionProperty changeType)
      {

      }
   }
}
