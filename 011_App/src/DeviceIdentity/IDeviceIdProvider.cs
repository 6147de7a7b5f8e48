namespace DeviceIdentity;

/// <summary>
/// Supplies the device identity key used to identify this machine.
/// </summary>
public interface IDeviceIdProvider
{
    string ReadDeviceKey();
}
