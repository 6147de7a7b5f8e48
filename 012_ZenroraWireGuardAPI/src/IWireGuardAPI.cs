using System;

namespace Zenrora.WireGuard.API;

/// <summary>
/// The loaded wireguard.dll: creates and opens adapters, installs the driver and forwards the driver's log.
/// </summary>
public interface IWireGuardAPI : IDisposable
{
    event Action<WireGuardLogLevel, DateTime, string>? NativeLogReceived;

    IWireGuardAdapter CreateAdapter(string name, Guid? requestedGuid = null);

    IWireGuardAdapter OpenAdapter(string name);

    void InstallDriver(string infPath);
}
