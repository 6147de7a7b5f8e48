/*
 * Declares one member that takes a boolean to turn something on or off.
 */
namespace Contracts {
    public interface IWifiToggle {
        void SetEnabled(bool enabled);
    }
}
