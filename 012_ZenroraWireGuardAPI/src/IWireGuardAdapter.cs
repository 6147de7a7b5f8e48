using System;

namespace Zenrora.WireGuard.API;

/// <summary>
/// One WireGuard adapter: its configuration, state, LUID and driver logging.
/// </summary>
public interface IWireGuardAdapter : IDisposable
{
    void SetConfiguration(WireGuardConfig config);

    WireGuardConfig GetConfiguration();

    AdapterState State { get; set; }

    ulong Luid { get; }

    void SetAdapterLogging(AdapterLogState state);
}
