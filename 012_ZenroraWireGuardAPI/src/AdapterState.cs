namespace Zenrora.WireGuard.API;

/// <summary>Adapter state as wireguard.dll's WireGuardSetAdapterState / WireGuardGetAdapterState take it.</summary>
public enum AdapterState : uint
{
    Down = 0,
    Up = 1,
}

/// <summary>Driver log state as wireguard.dll's WireGuardSetAdapterLogging takes it.</summary>
public enum AdapterLogState : uint
{
    Off = 0,
    On = 1,
}
