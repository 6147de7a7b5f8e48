/*
 * Turns the machine-level local Group Policy value DisableSmartNameResolution under the DNS client
 * policy key on, and later puts back what it was before. Disabling first records the prior state
 * in a separate backup value, then writes 1. Restoring reads that backup, writes it back or
 * deletes the policy value if it had been absent, and then removes the backup. Each public method
 * runs its work on a new foreground STA thread and returns a task that completes or faults with
 * that work.
 */
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DnsPolicy
{
    /// <summary>
    /// Manage Group Policy setting for DNS Smart Multi-Homed Name Resolution.
    /// https://learn.microsoft.com/en-us/archive/blogs/askcore/smart-multi-homed-name-resolution-improvements-with-windows-10-version-1703-creators-update-and-windows-11-version-21h2
    /// </summary>
    public static class SmartNameResolutionPolicy
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const string _smhnrKey = "DisableSmartNameResolution";
        // Backup the original policy state in our own registry value provided nothing has removed
        //  the value in the meantime (resetting the policy to defaults).
        private static readonly string _smhnrBackupValue = "DisableSmartNameResolution.BackupState";

        /// <summary>
        /// The numeric values are the stored DWORDs; NotConfigured is a sentinel distinct from 0
        /// and 1 that stands for a missing policy value and is itself written into the backup
        /// value.
        /// </summary>
        private enum PolicyState
        {
            Disabled = 0,
            Enabled = 1,
            NotConfigured = 100500
        }

        public static Task DisableSmartNameResolutionAsync()
        {
            return SetPolicyState(ApplyDisablePolicy);
        }

        public static Task RestoreSmartNameResolutionAsync()
        {
            return SetPolicyState(ApplyRestorePolicy);
        }

        private static Task SetPolicyState(Action a)
        {
            StaTaskRunner sta = new StaTaskRunner { func = a, Completion = new TaskCompletionSource<object>() };
            // IsBackground is false, so process exit waits for a policy change that has already
            // started to finish.
            Thread t = new Thread(sta.Run) { IsBackground = false };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return sta.Completion.Task;
        }

        private sealed class StaTaskRunner
        {
            public Action func;
            public TaskCompletionSource<object> Completion;

            public void Run()
            {
                try
                {
                    // Each call gets its own thread, so locking the shared static logger
                    // serializes concurrent disable and restore calls on the registry.
                    lock (_logger)
                    {
                        func();
                        Completion.SetResult(null);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "SMNR unexpected exception while changing the policy");
                    // The exception is both logged and passed to the task, so awaiting callers see
                    // it as well.
                    Completion.SetException(e);
                }
            }
        }

        private static void ApplyDisablePolicy()
        {
            PolicyState before;
            var policy = new GroupPolicyObject(null);
            using (var reg = policy.OpenRegistryKey(GroupPolicySection.Machine))
            {
                // If the key is not there to open writable, it is created; CreateSubKey also
                // returns a writable key.
                RegistryKey key = reg.OpenSubKey($@"Software\Policies\Microsoft\Windows NT\DNSClient", true)
                    ?? reg.CreateSubKey($@"Software\Policies\Microsoft\Windows NT\DNSClient");

                if (key == null)
                {
                    _logger.Warn($"SMHNR failed to open or create DNS client key, can't change policy.");
                    return;
                }

                using (key)
                {
                    before = ReadPolicyState(key);
                    // A missing policy value always overwrites the backup with NotConfigured;
                    // otherwise an existing backup is kept, so repeated disables preserve the
                    // state from before the first. Example: value 0 and no backup gives backup 0
                    // and value 1, and a second call sees 1 but leaves backup 0.
                    if (before == PolicyState.NotConfigured) {
                        // We have a better way to identify "local setting" for the smhnr policy -- when there is no
                        //  corresponding policy value.
                        key.SetValue(_smhnrBackupValue, PolicyState.NotConfigured, RegistryValueKind.DWord);
                    } else if (key.GetValue(_smhnrBackupValue) == null) {
                        key.SetValue(_smhnrBackupValue, before, RegistryValueKind.DWord);
                    }
                    key.SetValue(_smhnrKey, PolicyState.Enabled, RegistryValueKind.DWord);
                }
            }
            // Changes made through the policy object's registry view are committed here; the early
            // return above skips Save entirely.
            policy.Save();
            string stateChange = before != PolicyState.Enabled
                ? $"SMHNR policy state changed: {before} -> {PolicyState.Enabled}"
                : $"SMHNR policy state remains unchanged: {before}"
                ;

            _logger.Info(stateChange);
        }

        // Restore smhnr settings
        private static void ApplyRestorePolicy()
        {
            PolicyState before, original;
            var policy = new GroupPolicyObject(null);
            using (var reg = policy.OpenRegistryKey(GroupPolicySection.Machine))
            {
                // Nothing is created here, because a missing key means there is no backup to
                // restore.
                RegistryKey key = reg.OpenSubKey($@"Software\Policies\Microsoft\Windows NT\DNSClient", true);

                if (key == null)
                {
                    _logger.Warn($"SMHNR: Failed to restore the original state of {_smhnrKey} local group policy. Something has reset the policy to the default by removing the related registry key. Current policy state: {PolicyState.NotConfigured}");
                    return;
                }

                using (key)
                {
                    object oVal = key.GetValue(_smhnrBackupValue);
                    if (oVal == null)
                    {
                        _logger.Warn($"SMHNR: Failed to restore the original state of {_smhnrKey} local group policy. Something has reset the policy to the default by removing the related registry value. Current policy state: {PolicyState.NotConfigured}");
                        return;
                    }

                    // The backup was stored as a DWORD, so it comes back as a boxed int that
                    // unboxes directly to the int-based enum.
                    original = (PolicyState)oVal;

                    before = ReadPolicyState(key);

                    // A NotConfigured backup means the value was originally absent, so deleting it
                    // returns the policy to not configured; otherwise the stored int is written
                    // back, again as a DWORD.
                    if (original == PolicyState.NotConfigured){
                        key.DeleteValue(_smhnrKey, false);
                    } else {
                        key.SetValue(_smhnrKey, oVal);
                    }
                    // Removing the backup lets the next disable record a fresh original state
                    // instead of reusing this one.
                    key.DeleteValue(_smhnrBackupValue, false);
                }
            }
            policy.Save();
            string stateChange = before != original
                ? $"SMHNR original value restored: {before} -> {original}"
                : $"SMHNR policy state remains unchanged: {before}"
                ;
            _logger.Info(stateChange);
        }

        private static PolicyState ReadPolicyState(RegistryKey key)
        {
            // A missing value returns the boxed NotConfigured default, and a present DWORD unboxes
            // from int, so both paths cast cleanly to PolicyState.
            return (PolicyState)key.GetValue(_smhnrKey, PolicyState.NotConfigured);
        }
    }
}
