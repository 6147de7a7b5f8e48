/*
 * Exposes a stream of connectivity states, each tagged with its observation time.
 */
using System;
using System.Reactive;
using DorlaTor.Core.Ipc.Model;

namespace App.ConnectivityEvents
{
    public interface IConnectivityEvents
    {
        IObservable<Timestamped<ConnectivityState>> ConnectivityStates { get; }
    }
}
