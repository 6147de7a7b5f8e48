/*
 * Exposes connectivity state changes as an observable stream, each value timestamped.
 */
using System;
using System.Reactive;
using DorlaTor.Core.Ipc.Model;

namespace Ipc.Connectivity
{
    public interface IConnectivityEventSource
    {
        IObservable<Timestamped<ConnectivityState>> ObserveConnectivity();
    }
}
