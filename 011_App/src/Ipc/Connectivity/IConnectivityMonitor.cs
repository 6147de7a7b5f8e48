/*
 * Defines the contract for watching connectivity: it exposes a stream of timestamped state changes
 * and a host-to-network-id lookup.
 */
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using System;
using System.Collections.Generic;
using System.Reactive;

namespace Ipc.Connectivity
{
    public interface IConnectivityMonitor
    {
        IObservable<Timestamped<ConnectivityState>> ConnectivityChanges { get; }
        string ResolveNetworkId(string host);
        IEnumerable<IListingProvider> GetNetworkAdapters();
        /// <summary>
        /// Adapter listings from GetNetworkAdapters are the input for this lookup.
        /// </summary>
        INetworkAdapter FindAdapter(IListingProvider adapterInfo);
    }
}
