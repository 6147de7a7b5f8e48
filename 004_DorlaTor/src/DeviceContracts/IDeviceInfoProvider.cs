/*
 * Contract for reading a device ID asynchronously and checking availability, plus a shared static
 * config field.
 */
using System.Threading.Tasks;

namespace DeviceContracts
{
    public interface IDeviceInfoProvider
    {
        public static SharedConfig SharedInstance;
        Task<string> GetDeviceIdAsync();
        bool IsAvailable();
    }
}
