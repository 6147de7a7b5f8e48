/*
 * Sets and restores the DisableSmartNameResolution machine policy value under the DNS client
 * policy key. It saves the prior state in a sibling backup value so that state can be put back
 * later. EnableAsync and RestoreAsync each run their work on a new foreground STA thread and
 * return a task that the thread completes. A lock on the shared logger serializes these runs, so
 * an enable and a restore never interleave their read, backup and write steps. RestorePolicy
 * consumes and deletes the backup that EnablePolicy writes, so a restore only has an effect after
 * an earlier enable.
 */
using Microsoft.Win32;
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

public static class DnsPolicyManager
{
    private static Logger log;
    /// <summary>
    /// Name of the registry value that holds the state seen before enabling; RestorePolicy deletes
    /// it once it has been used.
    /// </summary>
    private static readonly string backupValueName;
    public static Task EnableAsync()
    {
        return RunOnStaThread(EnablePolicy);
    }
    public static Task RestoreAsync()
    {
        return RunOnStaThread(RestorePolicy);
    }
    /// <summary>
    /// The worker thread completes the returned task with null on success, or logs the thrown
    /// exception and sets it on the task, so callers see failures through the task.
    /// </summary>
    private static Task RunOnStaThread(Action action)
    {
        TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
        Thread thread = new Thread((ThreadStart)delegate
        {
            try
            {
                lock (log)
                {
                    action();
                    tcs.SetResult(null);
                }
            }
            catch (Exception exception)
            {
                log.Error(exception, "SMNR unexpected exception while changing the policy");
                tcs.SetException(exception);
            }
        });
        // A foreground thread keeps the process alive until the registry change finishes.
        thread.IsBackground = false;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }
    /// <summary>
    /// An absent value reads as NotConfigured (100500), which is outside the 0/1 range; a stored
    /// DWORD unboxes straight into the enum.
    /// </summary>
    private static PolicyState GetPolicyState(RegistryKey key)
    {
        return (PolicyState)key.GetValue("DisableSmartNameResolution", (object)PolicyState.NotConfigured);
    }
    static DnsPolicyManager()
    {
        log = LogManager.GetCurrentClassLogger();
        backupValueName = "DisableSmartNameResolution.BackupState";
    }
    private static void EnablePolicy()
    {
        PolicyState policyState;
        RegistryHiveOpener hiveOpener = new RegistryHiveOpener(null);
        using (RegistryKey registryKey2 = hiveOpener.OpenRootKey(RegistryHive.RegistrySection.Machine))
        {
            // Opens the key for writing, or creates it if it is absent; the null check below
            // covers the case where creation also yields nothing.
            RegistryKey registryKey = registryKey2.OpenSubKey("Software\\Policies\\Microsoft\\Windows NT\\DNSClient", writable: true) ?? registryKey2.CreateSubKey("Software\\Policies\\Microsoft\\Windows NT\\DNSClient");
            if (registryKey == null)
            {
                log.Warn("SMHNR failed to open or create DNS client key, can't change policy.");
                return;
            }
            using (registryKey)
            {
                policyState = GetPolicyState(registryKey);
                // An unconfigured state always overwrites the backup, while a configured state is
                // saved only if no backup exists; e.g. Disabled (0) is saved as 0 and the value
                // set to 1, then a second call reads Enabled but keeps backup 0.
                if (policyState == PolicyState.NotConfigured)
                {
                    registryKey.SetValue(backupValueName, PolicyState.NotConfigured, RegistryValueKind.DWord);
                }
                else if (registryKey.GetValue(backupValueName) == null)
                {
                    registryKey.SetValue(backupValueName, policyState, RegistryValueKind.DWord);
                }
                registryKey.SetValue("DisableSmartNameResolution", PolicyState.Enabled, RegistryValueKind.DWord);
            }
        }
        hiveOpener.Save();
        // Compares the state before the change with Enabled, so an already enabled policy is
        // logged as unchanged.
        string info = ((policyState != PolicyState.Enabled) ? $"SMHNR policy state changed: {policyState} -> {PolicyState.Enabled}" : $"SMHNR policy state remains unchanged: {policyState}");
        log.Info(info);
    }
    private static void RestorePolicy()
    {
        PolicyState currentPolicyState;
        PolicyState policyState;
        RegistryHiveOpener hiveOpener = new RegistryHiveOpener(null);
        using (RegistryKey registryKey = hiveOpener.OpenRootKey(RegistryHive.RegistrySection.Machine))
        {
            RegistryKey registryKey2 = registryKey.OpenSubKey("Software\\Policies\\Microsoft\\Windows NT\\DNSClient", writable: true);
            // With no key there is nothing to restore; the method returns without calling Save.
            if (registryKey2 == null)
            {
                log.Warn($"SMHNR: Failed to restore the original state of DisableSmartNameResolution local group policy. Something has reset the policy to the default by removing the related registry key. Current policy state: {PolicyState.NotConfigured}");
                return;
            }
            using (registryKey2)
            {
                object value = registryKey2.GetValue(backupValueName);
                // A missing backup also ends the method before any write or Save.
                if (value == null)
                {
                    log.Warn($"SMHNR: Failed to restore the original state of DisableSmartNameResolution local group policy. Something has reset the policy to the default by removing the related registry value. Current policy state: {PolicyState.NotConfigured}");
                    return;
                }
                policyState = (PolicyState)value;
                currentPolicyState = GetPolicyState(registryKey2);
                // A NotConfigured backup is restored by deleting the value, because absence is
                // what reads as NotConfigured; other states are written back from the boxed int,
                // which SetValue stores as a DWORD.
                if (policyState == PolicyState.NotConfigured)
                {
                    registryKey2.DeleteValue("DisableSmartNameResolution", throwOnMissingValue: false);
                }
                else
                {
                    registryKey2.SetValue("DisableSmartNameResolution", value);
                }
                // Removing the backup sends a second restore with no enable in between to the
                // missing-backup branch.
                registryKey2.DeleteValue(backupValueName, throwOnMissingValue: false);
            }
        }
        hiveOpener.Save();
        string info = ((currentPolicyState != policyState) ? $"SMHNR original value restored: {currentPolicyState} -> {policyState}" : $"SMHNR policy state remains unchanged: {currentPolicyState}");
        log.Info(info);
    }
    /// <summary>
    /// Disabled and Enabled match the DWORD values 0 and 1; NotConfigured is only ever written into
    /// the backup value, never as the policy value.
    /// </summary>
    private enum PolicyState
    {
        Disabled,
        Enabled,
        NotConfigured = 100500
    }
}
