using System;
using System.Linq;
using System.Threading.Tasks;
using App.Verification;
using Microsoft.Win32;
using NLog;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;

namespace RegistryMigration;

/// <summary>
/// Moves the machine-scope settings of the product's previous registry key
/// to the current one.
/// </summary>
public class RegistryCarryOver : IPublisherVerifier
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Values carried from the previous registration.
    /// </summary>
    private static readonly string[] CarriedValues =
    {
        Constants.AutomaticUpdatesRegVal,
        Constants.DownloadedUpdateVersionRegVal,
        Constants.StaticWorkspace,
        "AgentInChina",
        "PreLoginTunnel",
        "ProductFullName",
    };

    /// <summary>
    /// Key trees carrying machine-scope settings.
    /// </summary>
    private static readonly string[] CarriedSubKeys =
    {
        "Migrations",
        "AeDebug",
    };

    /// <summary>
    /// Runs the installer the agent staged for the downgrade (the resume installer of the target
    /// build) and waits for it; its exit code is the result.
    /// </summary>
    public Task<ErrorCode> ReinstallStagedBuildAsync(string productName, bool elevate, string arguments = null)
    {
        ProcessExecutionDetails details = default;
        if (DowngradeConstants.GetStagedResumeInstallerPath(productName).TryExecute(new object[] { arguments }, ref details, runElevated: elevate))
        {
            return Task.FromResult(ErrorCode.Ok);
        }

        return Task.FromResult(details.ExitCode != 0 && Enum.IsDefined(typeof(ErrorCode), details.ExitCode)
            ? (ErrorCode)details.ExitCode
            : ErrorCode.ExecutionFailed);
    }

    /// <summary>
    /// Merges the registration of a previous install into the current one:
    /// the listed values and key trees the old registration has and the new
    /// one misses are carried over, the old tree then removed. Values and
    /// keys written by the new application always win.
    /// </summary>
    /// <returns><c>false</c> when something could not be carried, in which
    /// case the old tree is left in place.</returns>
    public virtual bool VerifyPublisher(string oldUninstallKeyPath, string currentUninstallKeyPath)
    {
        try
        {
            // Disposing the LocalMachine base key at the end of this block is harmless for a
            // predefined hive handle.
            using var localMachine = Registry.LocalMachine;
            // The old key is opened read-only. No legacy key counts as success, so repeated runs
            // do nothing.
            using var oldKey = localMachine.OpenSubKey(oldUninstallKeyPath, writable: false);
            if (oldKey == null)
            {
                Log.Info($"Registry carry-over: no legacy key at '{oldUninstallKeyPath}', nothing to carry");
                return true;
            }

            // CreateSubKey opens the key if it already exists, so values already written by the
            // new application stay in place.
            using var currentKey = localMachine.CreateSubKey(currentUninstallKeyPath, writable: true);
            if (currentKey == null)
            {
                Log.Error($"Registry carry-over: could not open or create '{currentUninstallKeyPath}'");
                return false;
            }

            var allCarried = true;
            // The &= operator keeps going after a failure, so every item gets its attempt before
            // the outcome is decided.
            foreach (var name in CarriedValues)
            {
                allCarried &= CarryValue(oldKey, currentKey, name);
            }

            foreach (var subPath in CarriedSubKeys)
            {
                allCarried &= CarrySubKey(oldKey, currentKey, subPath);
            }

            // The old tree is the only copy of any value that failed, so it is deleted only after
            // everything has been carried.
            if (!allCarried)
            {
                Log.Error("Registry carry-over: not everything was carried; keeping '" + oldUninstallKeyPath + "'");
                return false;
            }

            localMachine.DeleteSubKeyTree(oldUninstallKeyPath, throwOnMissingSubKey: false);
            Log.Info($"Registry carry-over: '{oldUninstallKeyPath}' carried into '{currentUninstallKeyPath}' and deleted");
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, $"Registry carry-over from '{oldUninstallKeyPath}' to '{currentUninstallKeyPath}' failed");
            return false;
        }
    }

    /// <summary>
    /// Copies one value from the old key to the current one unless it already
    /// exists there; the new application wins.
    /// </summary>
    private static bool CarryValue(RegistryKey oldKey, RegistryKey currentKey, string name)
    {
        try
        {
            // A present value in the current key wins, even when it differs from the old one.
            if (currentKey.GetValue(name) != null)
            {
                return true;
            }

            var value = oldKey.GetValue(name);
            if (value == null)
            {
                return true;
            }

            // Copying the old value kind keeps, for example, a DWORD as a DWORD instead of letting
            // it be inferred from the .NET type.
            currentKey.SetValue(name, value, oldKey.GetValueKind(name));
            return true;
        }
        catch (Exception e)
        {
            Log.Warn(e, $"Registry carry-over: failed to carry value '{name}'");
            return false;
        }
    }

    /// <summary>
    /// Copies one key tree from the old key to the current one; values that
    /// already exist there are kept.
    /// </summary>
    private static bool CarrySubKey(RegistryKey oldKey, RegistryKey currentKey, string subPath)
    {
        try
        {
            using var oldSubKey = oldKey.OpenSubKey(subPath, writable: false);
            if (oldSubKey == null)
            {
                return true;
            }

            // If CreateSubKey returns null, the calls below throw and the catch reports this
            // subtree as not carried.
            var currentSubKey = currentKey.CreateSubKey(subPath, writable: true);
            using var _ = currentSubKey;

            var allCarried = true;
            foreach (var name in oldSubKey.GetValueNames())
            {
                allCarried &= CarryValue(oldSubKey, currentSubKey, name);
            }

            foreach (var childPath in oldSubKey.GetSubKeyNames())
            {
                // Recursion copies the whole tree, and any failure in a child marks the parent as
                // not fully carried.
                allCarried &= CarrySubKey(oldSubKey, currentSubKey, childPath);
            }

            return allCarried;
        }
        catch (Exception e)
        {
            Log.Warn(e, $"Registry carry-over: failed to carry subkey '{subPath}'");
            return false;
        }
    }
}
