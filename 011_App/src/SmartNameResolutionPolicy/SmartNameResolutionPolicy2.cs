/*
 * Turns on the DisableSmartNameResolution policy value under the DNSClient policy key and later
 * puts back the value it replaced. EnableSmartNameResolutionAsync saves the prior state to a
 * backup value, then writes 1. DisableSmartNameResolutionAsync restores that saved state and
 * deletes the backup, so it can only restore after an Enable. Both run on a new foreground STA
 * thread from RunOnStaThread, which serializes them with a lock and reports the outcome through
 * the returned Task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NLog;
#nullable disable
namespace SmartNameResolutionPolicy
{
    public static class SmartNameResolutionPolicy2
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the pre-Enable state as a DWORD; when it is absent, Disable has nothing to
        /// restore.
        /// </summary>
        private static readonly string BackupStateValueName = "DisableSmartNameResolution.BackupState";

        public static Task EnableSmartNameResolutionAsync() => SmartNameResolutionPolicy2.RunOnStaThread((Action) (() =>
        {
            PolicyState state;
            RegistryAccessor registryHelper = new RegistryAccessor((RegistryRoot) null);
            using (RegistryKey registryKey = registryHelper.OpenRootKey((b2ndu6NRHVKq8KpGHpb) 2))
            {
                // Opened writable, or created when missing, so a first Enable works on a machine
                // without the key.
                RegistryKey dnsSubkey = registryKey.OpenSubKey("Software\\Policies\\Microsoft\\Windows NT\\DNSClient", true) ?? registryKey.CreateSubKey("Software\\Policies\\Microsoft\\Windows NT\\DNSClient");
                if (dnsSubkey == null)
                {
                    SmartNameResolutionPolicy2.logger.Warn("SMHNR failed to open or create DNS client key, can't change policy.");
                    return;
                }
                using (dnsSubkey)
                {
                    state = SmartNameResolutionPolicy2.GetPolicyState(dnsSubkey);
                    // NotConfigured is always backed up; any other state only when no backup
                    // exists, so a repeated Enable keeps the original. Example: with value 0, the
                    // first Enable backs up 0 and writes 1; the second reads 1, finds the backup
                    // and keeps 0.
                    if (state == PolicyState.NotConfigured)
                        dnsSubkey.SetValue(SmartNameResolutionPolicy2.BackupStateValueName, (object) (int) state, RegistryValueKind.DWord);
                    else if (dnsSubkey.GetValue(SmartNameResolutionPolicy2.BackupStateValueName) == null)
                        dnsSubkey.SetValue(SmartNameResolutionPolicy2.BackupStateValueName, (object) (int) state, RegistryValueKind.DWord);
                    dnsSubkey.SetValue("DisableSmartNameResolution", (object) 1, RegistryValueKind.DWord);
                }
            }
            registryHelper.Close();
            // state is the value read before the write, so an existing 1 is logged as unchanged.
            string str = state != PolicyState.Enabled ? string.Format("SMHNR policy state changed: {0} -> {1}", (object) state, (object) PolicyState.Enabled) : string.Format("SMHNR policy state remains unchanged: {0}", (object) state);
            SmartNameResolutionPolicy2.logger.Info(str);
        }));

        public static Task DisableSmartNameResolutionAsync() => SmartNameResolutionPolicy2.RunOnStaThread((Action) (() =>
        {
            SmartNameResolutionPolicy2.PolicyState state1;
            SmartNameResolutionPolicy2.PolicyState state2;
            RegistryAccessor registryHelper = new RegistryAccessor((RegistryRoot) null);
            using (RegistryKey registryKey = registryHelper.OpenRootKey((b2ndu6NRHVKq8KpGHpb) 2))
            {
                RegistryKey dnsSubkey = registryKey.OpenSubKey("Software\\Policies\\Microsoft\\Windows NT\\DNSClient", true);
                if (dnsSubkey == null)
                {
                    SmartNameResolutionPolicy2.logger.Warn(string.Format("SMHNR: Failed to restore the original state of DisableSmartNameResolution local group policy. Something has reset the policy to the default by removing the related registry key. Current policy state: {0}", (object) SmartNameResolutionPolicy2.PolicyState.NotConfigured));
                    return;
                }
                using (dnsSubkey)
                {
                    // A missing backup means there is no Enable to undo, and the policy value is
                    // left as it is.
                    object obj = dnsSubkey.GetValue(SmartNameResolutionPolicy2.BackupStateValueName);
                    if (obj == null)
                    {
                        SmartNameResolutionPolicy2.logger.Warn(string.Format("SMHNR: Failed to restore the original state of DisableSmartNameResolution local group policy. Something has reset the policy to the default by removing the related registry value. Current policy state: {0}", (object) SmartNameResolutionPolicy2.PolicyState.NotConfigured));
                        return;
                    }
                    // The stored DWORD unboxes to the enum; state2 is the value just before the
                    // restore and is used only for the log.
                    state1 = (SmartNameResolutionPolicy2.PolicyState) obj;
                    state2 = SmartNameResolutionPolicy2.GetPolicyState(dnsSubkey);
                    // A backed-up NotConfigured means the value did not exist, so it is deleted
                    // rather than written; false suppresses the error if it is already absent.
                    if (state1 == SmartNameResolutionPolicy2.PolicyState.NotConfigured)
                        dnsSubkey.DeleteValue("DisableSmartNameResolution", false);
                    else
                        dnsSubkey.SetValue("DisableSmartNameResolution", obj);
                    dnsSubkey.DeleteValue(SmartNameResolutionPolicy2.BackupStateValueName, false);
                }
            }
            registryHelper.Close();
            string str = state2 != state1 ? string.Format("SMHNR original value restored: {0} -> {1}", (object) state2, (object) state1) : string.Format("SMHNR policy state remains unchanged: {0}", (object) state2);
            SmartNameResolutionPolicy2.logger.Info(str);
        }));

        /// <summary>
        /// Each call starts its own thread, and IsBackground false keeps the process alive until
        /// the change is written. The lock on the shared logger lets only one policy change run at
        /// a time. Any exception is logged and faults the Task.
        /// </summary>
        private static Task RunOnStaThread(Action a)
        {
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            Thread thread = new Thread((ThreadStart)(() =>
            {
                try
                {
                    lock (SmartNameResolutionPolicy2.logger)
                    {
                        a();
                        tcs.SetResult((object) null);
                    }
                }
                catch (Exception ex)
                {
                    SmartNameResolutionPolicy2.logger.Error(ex, "SMNR unexpected exception while changing the policy");
                    tcs.SetException(ex);
                }
            }))
            {
                IsBackground = false
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }

        private static SmartNameResolutionPolicy2.PolicyState GetPolicyState(
            RegistryKey dnsSubkey)
        {
            // A missing value reads as NotConfigured; a stored 0 or 1 maps to Disabled or Enabled.
            return (SmartNameResolutionPolicy2.PolicyState) dnsSubkey.GetValue("DisableSmartNameResolution", (object) SmartNameResolutionPolicy2.PolicyState.NotConfigured);
        }

        private enum PolicyState
        {
            Disabled = 0,
            Enabled = 1,
            /// <summary>
            /// Sentinel outside the 0 and 1 the code writes; Enable can also store it as the backup
            /// value.
            /// </summary>
            NotConfigured = 100500, // 0x000187B4
        }
    }
}
