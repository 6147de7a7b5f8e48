/*
 * Points the Windows AeDebug post-mortem debugger at DumpCreator so crashing processes produce
 * dumps, and later puts the prior settings back. SetToDumpCreator copies the current Debugger and
 * Auto values into a product-specific backup key before overwriting them. RestoreOriginal reads
 * that backup, writes or deletes each live value, then removes the backup key. The backup key is
 * the only state the two calls share, so SetToDumpCreator must run first, and the backup must not
 * be deleted before it has been restored from. Every public path catches and logs its exceptions
 * instead of throwing.
 */
using System;
using NLog;
using DorlaTor.Core;

namespace Zenrora.SelfProtection.Common
{
    /// <summary>
    /// Manages AeDebug registry settings to route unhandled application crashes to
    /// DumpCreator.
    /// Saves the original AeDebug Debugger and Auto values for restoration on uninitialize.
    /// </summary>
    public class AeDebugManager
    {
        private const string AEDEBUG_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AeDebug";
        private const string AEDEBUG_DEBUGGER_VALUE = "Debugger";
        private const string AEDEBUG_AUTO_VALUE = "Auto";
        private const string SAVED_AEDEBUG_DEBUGGER_VALUE = "OriginalDebugger";
        private const string SAVED_AEDEBUG_AUTO_VALUE = "OriginalAuto";
        private static readonly Logger _logger = LogManager.GetLogger("selfprotection");
        /// <summary>
        /// Backup location, built once from the product name. Whether this key exists, and whether
        /// it holds OriginalDebugger, decides both whether SetToDumpCreator saves and whether
        /// RestoreOriginal does anything.
        /// </summary>
        private static readonly string _savedAeDebugKey = $@"SOFTWARE\{DorlaTorProcess.ProductName}\AeDebug";

        /// <summary>
        /// Saves the original AeDebug Debugger and Auto values, then sets Debugger to
        /// DumpCreator.
        /// </summary>
        public virtual void SetToDumpCreator()
        {
            try
            {
                // Save the original Debugger value before overwriting
                var originalDebugger = string.Empty;
                // An ArgumentException here is treated as a missing AeDebug key. originalDebugger
                // then stays empty, so the else branch saves an empty original, which
                // RestoreOriginal later turns into a deletion.
                try
                {
                    var val = RegistryManager.GetValue(AEDEBUG_KEY, AEDEBUG_DEBUGGER_VALUE);
                    if (val != null)
                    {
                        originalDebugger = val.ToString();
                    }
                }
                catch (ArgumentException)
                {
                    _logger.Info("[AeDebug] AeDebug key does not exist, no original debugger to save");
                }

                // If Debugger already points to DumpCreator AND backup exists, skip saving
                if (!string.IsNullOrEmpty(originalDebugger) &&
                    originalDebugger.Contains("DumpCreator", StringComparison.OrdinalIgnoreCase))
                {
                    // Reaching this branch means an earlier SetToDumpCreator already ran. Saving
                    // now would record DumpCreator itself as the original, so RestoreOriginal
                    // could never return to the real debugger. Example: if this is called twice
                    // without RestoreOriginal, the second call finds the backup and leaves it
                    // untouched.
                    var hasBackup = false;
                    try
                    {
                        hasBackup = RegistryManager.GetValue(_savedAeDebugKey, SAVED_AEDEBUG_DEBUGGER_VALUE) != null;
                    }
                    catch (ArgumentException)
                    {
                    }

                    if (hasBackup)
                    {
                        _logger.Info("[AeDebug] AeDebug already points to DumpCreator and backup exists, skipping save");
                    }
                    else
                    {
                        // Backup missing but Debugger is DumpCreator - save empty originals
                        // in order to clean after un-init
                        _logger.Info("[AeDebug] AeDebug already points to DumpCreator but no backup found (unclean shutdown), saving empty original to allow cleanup");
                        // Empty originals make RestoreOriginal delete both live values instead of
                        // leaving DumpCreator registered after uninitialize.
                        RegistryManager.CreateKeyAndSetValue(_savedAeDebugKey, SAVED_AEDEBUG_DEBUGGER_VALUE, string.Empty);
                        RegistryManager.CreateKeyAndSetValue(_savedAeDebugKey, SAVED_AEDEBUG_AUTO_VALUE, string.Empty);
                    }
                }
                else
                {
                    // Saved even when empty. Later SetToDumpCreator calls test for this value, and
                    // RestoreOriginal needs the backup key to exist. An empty string means there
                    // was no debugger to put back.
                    RegistryManager.CreateKeyAndSetValue(_savedAeDebugKey, SAVED_AEDEBUG_DEBUGGER_VALUE, originalDebugger);
                    _logger.Info($"[AeDebug] saved original AeDebug debugger: '{originalDebugger}'");

                    // Save the original Auto value
                    var originalAuto = string.Empty;
                    try
                    {
                        var val = RegistryManager.GetValue(AEDEBUG_KEY, AEDEBUG_AUTO_VALUE);
                        if (val != null)
                        {
                            originalAuto = val.ToString();
                        }
                    }
                    catch (ArgumentException)
                    {
                    }

                    RegistryManager.CreateKeyAndSetValue(_savedAeDebugKey, SAVED_AEDEBUG_AUTO_VALUE, originalAuto);
                    _logger.Info($"[AeDebug] saved original AeDebug Auto: '{originalAuto}'");
                }

                // The executable path is quoted so a space in it does not split the command. The
                // %ld and %p placeholders are left for Windows to fill in when it launches the
                // debugger for a crashed process.
                var debuggerValue = $"\"{DorlaTorProcess.DumpCreatorExePath}\" -p %ld -e %ld -j %p";
                RegistryManager.CreateKeyAndSetValue(AEDEBUG_KEY, AEDEBUG_DEBUGGER_VALUE, debuggerValue);
                // Runs after the previous call has created the key if needed. Auto set to 1 makes
                // Windows launch the debugger without prompting the user.
                RegistryManager.SetValue(AEDEBUG_KEY, AEDEBUG_AUTO_VALUE, "1");
                _logger.Info($"[AeDebug] set AeDebug to DumpCreator");
            }
            catch (Exception exception)
            {
                // Any exception ends the method here and is only logged, so callers get no
                // indication that AeDebug was not changed.
                _logger.Error(exception, "[AeDebug] failed to set AeDebug to DumpCreator");
            }
        }

        /// <summary>
        /// Restores the original AeDebug Debugger and Auto values. If no saved value
        /// exists, deletes the Debugger value entirely to return to the system's
        /// default JIT debugger behavior.
        /// </summary>
        public virtual void RestoreOriginal()
        {
            try
            {
                // Stays null when the backup key exists but holds no OriginalDebugger, and that
                // case is handled like an empty original.
                string? originalDebugger = null;
                try
                {
                    var val = RegistryManager.GetValue(_savedAeDebugKey, SAVED_AEDEBUG_DEBUGGER_VALUE);
                    if (val != null)
                    {
                        originalDebugger = val.ToString();
                    }
                }
                catch (ArgumentException)
                {
                    // Without a backup key there is no record of the prior settings. AeDebug is
                    // left as it currently is, and the Auto restore and backup deletion are
                    // skipped too.
                    _logger.Info("[AeDebug] no saved AeDebug value found, nothing to restore");
                    return;
                }

                if (!string.IsNullOrEmpty(originalDebugger))
                {
                    RegistryManager.SetValue(AEDEBUG_KEY, AEDEBUG_DEBUGGER_VALUE, originalDebugger);
                    _logger.Info($"[AeDebug] restored original AeDebug debugger: '{originalDebugger}'");
                }
                else
                {
                    // Restore to Microsoft's default by deleting our value entirely
                    try
                    {
                        // Deleting, rather than writing an empty string, removes DumpCreator and
                        // leaves no Debugger entry at all.
                        RegistryManager.DeleteValue(AEDEBUG_KEY, AEDEBUG_DEBUGGER_VALUE);
                    }
                    catch (ArgumentException)
                    {
                        _logger.Info("[AeDebug] AeDebug key does not exist, nothing to delete");
                    }
                    _logger.Info("[AeDebug] deleted AeDebug debugger value (no original to restore)");
                }

                // Reached only after the Debugger step succeeded; if that step throws, the outer
                // catch skips both calls and the backup stays for a later attempt. Auto is
                // restored before the key is deleted because it is read from that backup.
                RestoreOriginalAuto();
                DeleteSavedKey();
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[AeDebug] failed to restore original AeDebug debugger");
            }
        }

        private void RestoreOriginalAuto()
        {
            try
            {
                string? originalAuto = null;
                try
                {
                    var val = RegistryManager.GetValue(_savedAeDebugKey, SAVED_AEDEBUG_AUTO_VALUE);
                    if (val != null)
                    {
                        originalAuto = val.ToString();
                    }
                }
                catch (ArgumentException)
                {
                    // Missing backup key: the live Auto value is left as it is.
                    return; // no saved value
                }

                // An empty or absent saved Auto, such as one saved when AeDebug had no Auto value,
                // deletes the live value. This method's own catch keeps a failure here from
                // stopping DeleteSavedKey.
                if (!string.IsNullOrEmpty(originalAuto))
                {
                    RegistryManager.SetValue(AEDEBUG_KEY, AEDEBUG_AUTO_VALUE, originalAuto);
                    _logger.Info($"[AeDebug] restored original AeDebug Auto: '{originalAuto}'");
                }
                else
                {
                    // Restore to Microsoft's default by deleting our value entirely
                    try
                    {
                        RegistryManager.DeleteValue(AEDEBUG_KEY, AEDEBUG_AUTO_VALUE);
                    }
                    catch (ArgumentException)
                    {
                    }
                    _logger.Info("[AeDebug] deleted AeDebug Auto value (no original to restore)");
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[AeDebug] failed to restore original AeDebug Auto value");
            }
        }

        private void DeleteSavedKey()
        {
            try
            {
                // Removes the whole backup key, so a later SetToDumpCreator finds no backup and
                // saves afresh. By this point the live values have already been handled, so a
                // failure is logged only as a warning.
                RegistryManager.DeleteSubKeyTree(_savedAeDebugKey);
                _logger.Info("[AeDebug] deleted saved AeDebug backup key");
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "[AeDebug] failed to delete saved AeDebug backup key");
            }
        }
    }
}
