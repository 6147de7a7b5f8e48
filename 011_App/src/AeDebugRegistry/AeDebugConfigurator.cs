using System;
using Microsoft.Win32;
using NLog;
using DorlaTor.Core;

namespace AeDebugRegistry
{
    /// <summary>
    /// Manages saving and restoring the original AeDebug debugger value
    /// so that DumpCreator can be set as the crash dump handler.
    /// </summary>
    internal class AeDebugConfigurator
    {
        /// <summary>
        /// The key is opened relative to a hive chosen inside RegistryManager; the backup key below
        /// uses the same call path, so both live in the same hive.
        /// </summary>
        private const string AeDebugKeyPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\AeDebug";
        private const string DebuggerValueName = "Debugger";
        private const string AutoValueName = "Auto";
        /// <summary>
        /// Windows substitutes the crashing process id, the event handle and the JIT debug info
        /// address into the %ld and %p placeholders when it launches the debugger.
        /// </summary>
        private const string DumpCreatorArguments = "-p %ld -e %ld -j %p";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backup lives under the product's own key so it survives restarts and an unclean shutdown
        /// can still be undone on the next start.
        /// </summary>
        private static readonly string BackupKeyPath = "SOFTWARE\\" + DorlaTorProcess.ProductName + "\\AeDebug";

        /// <summary>
        /// Reads the current AeDebug Debugger and Auto registry values (saving originals),
        /// then sets them to use DumpCreator.
        /// </summary>
        public void EnableDumpCreatorDebugger()
        {
            // Every failure is logged and swallowed, so a registry problem never stops the service
            // from starting.
            try
            {
                // Read the original debugger value
                var originalDebugger = string.Empty;
                try
                {
                    var value = RegistryManager.GetValue(AeDebugKeyPath, DebuggerValueName);
                    if (value != null)
                    {
                        originalDebugger = value.ToString();
                    }
                }
                catch (ArgumentException)
                {
                    // Key or value doesn't exist — that's fine, original is empty
                    Logger.Info("[AeDebug] AeDebug key does not exist, no original debugger to save");
                }

                // If AeDebug already points to DumpCreator from an unclean shutdown,
                // preserve the real original that was saved in a previous session.
                if (!string.IsNullOrEmpty(originalDebugger) &&
                    originalDebugger.Contains("DumpCreator", StringComparison.OrdinalIgnoreCase))
                {
                    // The backup is only trusted if OriginalDebugger exists; overwriting it here
                    // would replace the user's real handler with our own DumpCreator string.
                    var hasBackup = false;
                    try
                    {
                        hasBackup = RegistryManager.GetValue(BackupKeyPath, "OriginalDebugger") != null;
                    }
                    catch (ArgumentException)
                    {
                        // Backup key values don't exist
                    }

                    if (hasBackup)
                    {
                        Logger.Info("[AeDebug] AeDebug already points to DumpCreator and backup exists, skipping save");
                        // Still set AeDebug to DumpCreator below (idempotent — restore will clean up later)
                    }
                    else
                    {
                        // No backup exists but AeDebug already points to DumpCreator.
                        // Save empty original so restore cleans up properly.
                        Logger.Info("[AeDebug] AeDebug already points to DumpCreator but no backup found (unclean shutdown), saving empty original to allow cleanup");
                        // Both values are written empty so RestoreDebugger takes its delete
                        // branches and removes Debugger and Auto instead of restoring DumpCreator.
                        RegistryManager.CreateKeyAndSetValue(BackupKeyPath, "OriginalDebugger", string.Empty);
                        RegistryManager.CreateKeyAndSetValue(BackupKeyPath, "OriginalAuto", string.Empty);
                    }
                }
                else
                {
                    // Debugger is saved before Auto; an empty string records that no handler
                    // existed, which restore turns into a delete.
                    RegistryManager.CreateKeyAndSetValue(BackupKeyPath, "OriginalDebugger", originalDebugger);
                    Logger.Info("[AeDebug] saved original AeDebug debugger: '" + originalDebugger + "'");

                    // Also backup the Auto value
                    var originalAuto = string.Empty;
                    try
                    {
                        var autoValue = RegistryManager.GetValue(AeDebugKeyPath, AutoValueName);
                        if (autoValue != null)
                        {
                            originalAuto = autoValue.ToString();
                        }
                    }
                    catch (ArgumentException)
                    {
                        // Auto value doesn't exist — fine
                    }

                    RegistryManager.CreateKeyAndSetValue(BackupKeyPath, "OriginalAuto", originalAuto);
                    Logger.Info("[AeDebug] saved original AeDebug Auto: '" + originalAuto + "'");
                }

                // Set AeDebug to DumpCreator
                var dumpCreatorDebugger = "\"" + DorlaTorProcess.DumpCreatorExePath + "\" " + DumpCreatorArguments;
                // Debugger must be written before Auto, which only makes Windows run the debugger
                // without prompting once one is configured.
                RegistryManager.CreateKeyAndSetValue(AeDebugKeyPath, DebuggerValueName, dumpCreatorDebugger);
                RegistryManager.SetValue(AeDebugKeyPath, AutoValueName, "1");
                Logger.Info("[AeDebug] set AeDebug to DumpCreator");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[AeDebug] failed to set AeDebug to DumpCreator");
            }
        }

        /// <summary>
        /// Restores the original AeDebug debugger from the saved backup.
        /// If no original value was saved, deletes the Debugger value.
        /// </summary>
        public void RestoreDebugger()
        {
            try
            {
                // Stays null when the backup key exists but the value is missing, which is treated
                // like an empty original.
                string originalDebugger = null;
                try
                {
                    var value = RegistryManager.GetValue(BackupKeyPath, "OriginalDebugger");
                    if (value != null)
                    {
                        originalDebugger = value.ToString();
                    }
                }
                catch (ArgumentException)
                {
                    // Backup value doesn't exist — no original was ever saved
                    Logger.Info("[AeDebug] no saved AeDebug value found, nothing to restore");
                    // Returning here leaves the backup key and Auto untouched, because without a
                    // backup there is nothing known to restore to.
                    return;
                }

                if (!string.IsNullOrEmpty(originalDebugger))
                {
                    // An empty original can't be told apart from one that never existed, so
                    // restoring always either writes a real value or deletes it.
                    RegistryManager.SetValue(AeDebugKeyPath, DebuggerValueName, originalDebugger);
                    Logger.Info("[AeDebug] restored original AeDebug debugger: '" + originalDebugger + "'");
                }
                else
                {
                    // Original was empty — delete the Debugger value
                    try
                    {
                        RegistryManager.DeleteValue(AeDebugKeyPath, DebuggerValueName);
                    }
                    catch (ArgumentException)
                    {
                        // Value doesn't exist — fine
                        Logger.Info("[AeDebug] AeDebug key does not exist, nothing to delete");
                    }
                    // Logged even when the delete threw ArgumentException, so this line doesn't
                    // prove a value was removed.
                    Logger.Info("[AeDebug] deleted AeDebug debugger value (no original to restore)");
                }

                // Restore or delete the Auto value
                RestoreOriginalAeDebugAuto();

                // Clean up the backup key
                DeleteSavedAeDebug();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[AeDebug] failed to restore original AeDebug debugger");
            }
        }

        /// <summary>
        /// Restores the original AeDebug Auto value from the saved backup.
        /// </summary>
        private void RestoreOriginalAeDebugAuto()
        {
            try
            {
                string originalAuto = null;
                try
                {
                    var value = RegistryManager.GetValue(BackupKeyPath, "OriginalAuto");
                    if (value != null)
                    {
                        originalAuto = value.ToString();
                    }
                }
                catch (ArgumentException)
                {
                    // No backup exists — nothing to restore
                    return;
                }

                if (!string.IsNullOrEmpty(originalAuto))
                {
                    RegistryManager.SetValue(AeDebugKeyPath, AutoValueName, originalAuto);
                    Logger.Info("[AeDebug] restored original AeDebug Auto: '" + originalAuto + "'");
                }
                else
                {
                    // Original Auto was empty — delete it since we changed it to "1"
                    try
                    {
                        RegistryManager.DeleteValue(AeDebugKeyPath, AutoValueName);
                    }
                    catch (ArgumentException)
                    {
                        // Value doesn't exist — ignore
                    }
                    Logger.Info("[AeDebug] deleted AeDebug Auto value (no original to restore)");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[AeDebug] failed to restore original AeDebug Auto value");
            }
        }

        /// <summary>
        /// Deletes the backed-up AeDebug values from the registry.
        /// </summary>
        private void DeleteSavedAeDebug()
        {
            try
            {
                // Removing the whole backup key means the next EnableDumpCreatorDebugger call
                // saves fresh originals.
                RegistryManager.DeleteSubKeyTree(BackupKeyPath);
                Logger.Info("[AeDebug] deleted saved AeDebug backup key");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "[AeDebug] failed to delete saved AeDebug backup key");
            }
        }
    }
}
