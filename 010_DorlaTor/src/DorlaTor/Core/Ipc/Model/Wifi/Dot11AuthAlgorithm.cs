namespace DorlaTor.Core.Ipc.Model.Wifi;

/// <summary>
/// How a Wi-Fi network authenticates (the 802.11 authentication algorithm); None for an open
/// network.
/// </summary>
public enum Dot11AuthAlgorithm
{
    None = 0,
    Open = 1,
    SharedKey = 2,
    WPA = 3,
    WPAPSK = 4,
    WPANONE = 5,
    WPA2 = 6,
    WPA2PSK = 7,
    IHVStart = unchecked((int)0x80000000),

    // The same algorithms under the other names the callers use.
    Shared = SharedKey,
    WEP = SharedKey,
}
