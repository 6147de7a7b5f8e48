using System;
using Microsoft.Win32;
using NLog;
using UserAccess;

namespace StartupPolicy;

/// <summary>
/// Checks the Windows policy value that turns off machine-wide Run-key startup: it is read from the
/// machine hive and from the given user's hive, and if it exists in
/// <c>...\Policies\Explorer</c> with a non-zero value in any read hive, the combined result is
/// "turned off". A read failure is treated as "not turned off" to preserve the existing startup behavior.
/// </summary>
public class StartupPolicyChecker : IUserAccessChecker
{
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private const string PoliciesExplorer = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    /// <returns>
    /// <c>true</c> when the policy value is present in the machine hive or in the given user hive
    /// with a non-zero value (read as a DWORD); <c>false</c> when it is absent or zero in both, or when a
    /// read fails (safe fallback to the existing behavior).
    /// </returns>
    public bool IsAccountAllowed(System.Security.Principal.SecurityIdentifier userSid)
    {
        // Returns true when the policy turns startup off, even though the method name says the
        // account is allowed; the machine hive is read first and a null SID skips the user hive.
        return IsStartupTurnedOff(RegistryHive.LocalMachine, PoliciesExplorer)
            || (userSid != null && IsStartupTurnedOff(RegistryHive.Users,
                userSid.Value + @"\" + PoliciesExplorer));
    }

    // True when the DisableLocalMachineRun value is present as a non-zero DWORD; a missing key/value
    // or a non-DWORD value is treated as off.
    private bool IsStartupTurnedOff(RegistryHive hive, string subKeyPath)
    {
        try
        {
            // Only an int value counts; a string or binary value, or a missing one, reads as not
            // turned off.
            return ReadPolicyValue(hive, subKeyPath) is int v && v != 0;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex,
                $"Failed to read the Windows startup policy under {hive}; treating it as off");
            return false;
        }
    }

    /// <summary>
    /// Reads <c>DisableLocalMachineRun</c> under <paramref name="subKeyPath"/> for the given
    /// <paramref name="hive"/>, or <c>null</c> when the key or value is missing.
    /// Virtual so a test can substitute a fixed value with no registry access.
    /// </summary>
    protected virtual object ReadPolicyValue(RegistryHive hive, string subKeyPath)
    {
        // The 64-bit view is opened explicitly so a 32-bit process reads the same policy key as
        // 64-bit Windows.
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(subKeyPath);
        return key?.GetValue("DisableLocalMachineRun");
    }
}
