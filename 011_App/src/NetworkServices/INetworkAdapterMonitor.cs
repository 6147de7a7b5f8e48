/*
 * Declares a monitor for network adapters addressed by interface name. It reports enablement,
 * connection state, operational status and last change time, runs an async setup with two string
 * values, waits on a condition, and registers a callback.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Callbacks;

namespace NetworkServices;

public interface INetworkAdapterMonitor
{
    void Register(IActionCallback callback);

    Task SetupAsync(string interfaceName, string primaryValue, string secondaryValue);

    bool IsInterfaceEnabled(string interfaceName);

    bool TryWait(string interfaceName, Func<bool> condition);

    bool IsConnected(string interfaceName);

    NetworkInterface GetInterface(string interfaceName);

    OperationalStatus GetOperationalStatus(string interfaceName);

    OperationalStatus GetOperationalState(string interfaceName);

    DateTime GetLastChangeTime(string interfaceName);
}
