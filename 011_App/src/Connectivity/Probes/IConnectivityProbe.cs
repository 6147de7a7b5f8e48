/*
 * Asynchronous reachability checks for the internet, a named host and DNS, plus a host probe
 * returning DpcLoadResult and a DPC event. The interface is declared partial.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DpcEvents;

namespace ConnectivityProbes;

public partial interface IConnectivityProbe
{
    event EventHandler<DpcEventArgs> DpcEventReceived;

    Task<DpcLoadResult> ProbeHostAsync(string host);

    Task<bool> IsInternetReachableAsync();

    Task<bool> IsHostReachableAsync([In] string host);

    Task<bool> IsDnsWorkingAsync();
}
