/*
 * Receives network connection events as a sink, forwards only connectivity changes to the optional
 * ConnectivityChangedCallback, and ignores property changes.
 */
using System;
using UD53vuV7F7H7dbVPkku.bJUsy4VmHjUC49v62QF;

namespace NetworkEvents
{
    public class NetworkConnectivityEvents : INetworkConnectionEventSink
    {
        public Action<Guid, NetworkConnectivity>? ConnectivityChangedCallback;

        public void NetworkConnectionConnectivityChanged(Guid connectionId, NetworkConnectivity connectivity)
        {
            // When no callback is assigned, the event is dropped.
            ConnectivityChangedCallback?.Invoke(connectionId, connectivity);
        }

        public void NetworkConnectionPropertyChanged(Guid connectionId, NetworkPropertyInfo changes)
        {
        }
    }
}
