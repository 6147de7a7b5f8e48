using System;
namespace WlanInterop;

/// <summary>
/// The sources a Native Wi-Fi notification comes from (the WLAN_NOTIFICATION_SOURCE_* values of wlanapi).
/// </summary>
[Flags]
public enum WlanNotificationSource : uint
{
    None = 0,
    Acm = 0x08,
    Msm = 0x10,
    All = 0xFFFF
}

/// <summary>
/// The WLAN_AVAILABLE_NETWORK_* flags of an available network entry.
/// </summary>
[Flags]
public enum AvailableNetworkFlags : uint
{
    Connected = 0x1,
    HasProfile = 0x2
}
