namespace SmartNameResolutionPolicy {
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using NLog;
    using ChinaProbeResults;
    using ApplyResult = global::Microsoft.Win32.RegistryHive;

    /// <summary>
    /// The policy provider implementation class.
    /// </summary>
    public static class DnsPolicyManager {
        /// <summary>
        /// The logger instance.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The name of the backup state value.
        /// This value serves as a marker to indicate if the value has been created by us, otherwise we might create a glitch in current DNS configuration.
        /// </summary>
        private static readonly string BackupStateValueName = "DisableSmartNameResolution.BackupState";

        /// <summary>
        /// The DNS client policies registry key path.
        /// </summary>
        private const string DnsClientKeyPath = "Software\\Policies\\Microsoft\\Windows NT\\DNSClient";

        /// <summary>
        /// The name of the policy registry value.
        /// </summary>
        private const string PolicyValueName = "DisableSmartNameResolution";

        /// <summary>
        /// Sets the policy to the Enabled state.
        /// </summary>
        /// <returns>Task instance.</returns>
        public static Task EnableSmartNameResolutionAsync() {
            // The work runs on a dedicated STA thread; the returned task completes after the
            // registry change and its log entry.
            return RunOnStaThread(EnableSmartNameResolution);
        }

        /// <summary>
        /// Sets the policy to a previously stored state.
        /// </summary>
        /// <returns>Task instance.</returns>
        public static Task RestorePolicyAsync() {
            return RunOnStaThread(RestorePolicy);
        }

        /// <summary>
        /// Performs work in a dedicated single threaded apartment.
        /// </summary>
        private static Task RunOnStaThread(Action action) {
            // The result carries no value; the task only reports completion or the exception
            // thrown by the action.
            var completion = new TaskCompletionSource<object>();
            var thread = new Thread(() => {
                try {
                    // Locking on the shared logger serializes enable and restore, so the backup
                    // value is never read and written by both at once.
                    lock (Log) {
                        action();
                        completion.SetResult(null);
                    }
                } catch (Exception ex) {
                    Log.Error(ex, "SMNR unexpected exception while changing the policy");
                    completion.SetException(ex);
                }
            }) {
                // A foreground thread keeps the process alive until the registry change finishes.
                IsBackground = false
            }; 
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// Enables the policy and keeps a backup of its previous state.
        /// </summary>
        private static void EnableSmartNameResolution() {
            PolicyState state;
            var accessor = new RegistryAccessor(null);
            using (RegistryKey rootKey = accessor.OpenRootKey(ApplyResult.LocalMachine)) {
                // Opening for write first keeps an existing key; CreateSubKey is only reached when
                // the key is absent.
                RegistryKey dnsClientKey = rootKey.OpenSubKey(DnsClientKeyPath, true) ?? rootKey.CreateSubKey(DnsClientKeyPath);
                if (dnsClientKey == null) {
                    Log.Warn("SMHNR failed to open or create DNS client key, can't change policy.");
                    return;
                }

                using (dnsClientKey) {
                    state = GetPolicyState(dnsClientKey);
                    // NotConfigured is recorded as the sentinel 100500, which restore turns into
                    // deleting the policy value rather than writing it.
                    if (state == PolicyState.NotConfigured) {
                        dnsClientKey.SetValue(BackupStateValueName, PolicyState.NotConfigured, RegistryValueKind.DWord);
                    } else if (dnsClientKey.GetValue(BackupStateValueName) == null) {
                        dnsClientKey.SetValue(BackupStateValueName, state, RegistryValueKind.DWord);
                    }

                    // The policy value is written after the backup, so restore always finds a
                    // backup once this value has been set by enable.
                    dnsClientKey.SetValue(PolicyValueName, PolicyState.Enabled, RegistryValueKind.DWord);
                }
            }

            // The state is captured inside the using block so the log line can report the change
            // after the keys are closed.
            accessor.Close();
            string message = state != PolicyState.Enabled
                ? $"SMHNR policy state changed: {state} -> {PolicyState.Enabled}"
                : $"SMHNR policy state remains unchanged: {state}";
            Log.Info(message);
        }

        /// <summary>
        /// Restores the policy to the state stored in the backup value.
        /// </summary>
        private static void RestorePolicy() {
            PolicyState current;
            PolicyState original;
            var accessor = new RegistryAccessor(null);
            using (RegistryKey rootKey = accessor.OpenRootKey(ApplyResult.LocalMachine)) {
                // The key is not created here; without it there is nothing to restore, and the
                // policy reads as NotConfigured.
                RegistryKey dnsClientKey = rootKey.OpenSubKey(DnsClientKeyPath, true);
                if (dnsClientKey == null) {
                    Log.Warn($"SMHNR: Failed to restore the original state of DisableSmartNameResolution local group policy. Something has reset the policy to the default by removing the related registry key. Current policy state: {PolicyState.NotConfigured}");
                    return;
                }

                using (dnsClientKey) {
                    object backup = dnsClientKey.GetValue(BackupStateValueName);
                    // Without the marker, the value was not written by enable, so it is left
                    // untouched.
                    if (backup == null) {
                        Log.Warn($"SMHNR: Failed to restore the original state of DisableSmartNameResolution local group policy. Something has reset the policy to the default by removing the related registry value. Current policy state: {PolicyState.NotConfigured}");
                        return;
                    }

                    original = (PolicyState)backup;
                    current = GetPolicyState(dnsClientKey);
                    if (original == PolicyState.NotConfigured) {
                        // Deleting the value, not writing 100500, returns the policy to not
                        // configured; a missing value is not an error here.
                        dnsClientKey.DeleteValue(PolicyValueName, false);
                    } else {
                        // The backup object is written back as read, keeping its DWord kind.
                        dnsClientKey.SetValue(PolicyValueName, backup);
                    }

                    // The marker is removed last so a later enable records a fresh backup.
                    dnsClientKey.DeleteValue(BackupStateValueName, false);
                }
            }

            accessor.Close();
            string message = current != original
                ? $"SMHNR original value restored: {current} -> {original}"
                : $"SMHNR policy state remains unchanged: {current}";
            Log.Info(message);
        }

        /// <summary>
        /// Gets the DisableSmartNameResolution policy state.
        /// </summary>
        /// <param name="dnsClientKey">The Software\Policies\Microsoft\Windows NT\DNSClient registry key.</param>
        /// <returns>The policy state.</returns>
        private static PolicyState GetPolicyState(RegistryKey dnsClientKey) {
            // A missing value reads as NotConfigured (100500), kept apart from Disabled (0) and
            // Enabled (1).
            return (PolicyState)dnsClientKey.GetValue(PolicyValueName, PolicyState.NotConfigured);
        }

        /// <summary>
        /// The DisableSmartNameResolution policy states.
        /// </summary>
        private enum PolicyState : int {
            Disabled = 0,
            Enabled = 1,
            /// <summary>
            /// An out-of-range sentinel that stands only for an absent registry value and is never
            /// applied as a policy.
            /// </summary>
            NotConfigured = 100500,
        }
    }
}
