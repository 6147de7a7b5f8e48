/*
 * Reports whether airplane mode is on by reading the SystemRadioState value under the
 * radio-management registry path through RegistryManager; the flag is on only when that value's
 * text is exactly "1", and any failure reads as off.
 */
using NLog;
using DorlaTor.Core;
using Flags.Provider;

namespace AirplaneModeChecks
{
    public class AirplaneModeChecker : IFlagProvider
    {
        private static readonly Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public bool IsFlagEnabled()
        {
            try
            {
                var value = RegistryManager.GetValue("SYSTEM\\CurrentControlSet\\Control\\RadioManagement\\SystemRadioState", null);
                // A null value gives null here, which never equals "1", so a missing entry means
                // off.
                return value?.ToString() == "1";
            }
            catch (System.ArgumentException)
            {
                // An ArgumentException is logged at trace level as a missing key, while any other
                // failure logs a warning; both report off.
                Log.Trace("Airplane mode registry key not found");
                return false;
            }
            catch (System.Exception ex)
            {
                Log.Warn(ex, "Failed to read airplane mode registry");
                return false;
            }
        }
    }
}
