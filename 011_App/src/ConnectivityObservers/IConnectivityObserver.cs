/*
 * Declares a connectivity contract: a timestamped stream of ConnectivityState values, plus lookups
 * that list adapters, name one by its hwid, and return an INetworkAdapter for a given
 * NetworkAdapterInfo.
 */
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using System;
using System.Collections.Generic;
using System.Reactive;

namespace ConnectivityObservers
{
    public interface IConnectivityObserver
    {
        IObservable<Timestamped<ConnectivityState>> GetConnectivityStream();

        string GetAdapterName(string hwid);

        IEnumerable<NetworkAdapterInfo> GetAdapters();

        INetworkAdapter GetAdapterFor(NetworkAdapterInfo nic);
    }
}
