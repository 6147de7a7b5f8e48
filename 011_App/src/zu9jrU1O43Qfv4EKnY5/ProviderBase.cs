namespace zu9jrU1O43Qfv4EKnY5
{
    /// <summary>
    /// Base of the device-properties provider (PlatformDeviceProperties); it holds nothing of its
    /// own.
    /// </summary>
    public class ProviderBase
    {
    }
}
