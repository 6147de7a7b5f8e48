namespace DeviceIdentity
{
    /// <summary>
    /// Base of the device-properties provider (PlatformDeviceProperties); it holds nothing of its
    /// own.
    /// </summary>
    public class ProviderBase
    {
    }
}
