using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Launching;
using NLog;
using ProductCatalog;
using DorlaTor.Core;
using ShellShortcuts;

namespace ShortcutReconciliation;

/// <summary>
/// Points the product's desktop and start-menu shortcuts at the freshly
/// installed executable and removes shortcuts left under previous product
/// names.
/// </summary>
internal class ShortcutReconciler
{
    private const int ShortcutWorkerTimeoutMs = 5000;

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly IInstallerLauncher _writer;

    public ShortcutReconciler(IInstallerLauncher writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        _writer = writer;
    }

    /// <summary>
    /// Updates the freshly installed product's shortcuts from the unpacked update.
    /// </summary>
    public static void ReconcileInBackground(string extractDir)
    {
        if (string.IsNullOrWhiteSpace(extractDir) || !Path.IsPathFullyQualified(extractDir))
        {
            // Relative or blank paths are refused, because the combined executable path would
            // depend on the current directory.
            Log.Error($"Skipping shortcut reconciliation, '{extractDir}' is not a full path");
            return;
        }

        try
        {
            var uiExePath = Path.Combine(
                extractDir,
                DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension);

            // The worker writes this and the caller reads it only after Join returns true, so the
            // read happens after the write has finished.
            Exception workerFailure = null;

            // The shell shortcut writer is STA-only, and an abandoned worker
            // must not keep the process alive
            var worker = new Thread(() =>
            {
                try
                {
                    // A fresh writer per run keeps every COM object on this STA thread.
                    new ShortcutReconciler(new ShellShortcutWriter()).ReconcileShortcuts(uiExePath);
                }
                catch (Exception e)
                {
                    workerFailure = e;
                }
            })
            {
                IsBackground = true,
                Name = "shortcut-reconcile",
            };

            // The apartment state can only be set before Start, and ShellShortcutWriter throws on
            // any thread that is not STA.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();

            // After a timeout the worker keeps running as a background thread, and any failure it
            // records later is never logged.
            if (!worker.Join(ShortcutWorkerTimeoutMs))
            {
                Log.Error(
                    $"Shortcut reconciliation did not finish within {ShortcutWorkerTimeoutMs} ms; " +
                    "abandoning the worker");
            }
            else if (workerFailure != null)
            {
                Log.Error(workerFailure, "Shortcut reconciliation failed");
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Shortcut reconciliation failed");
        }
    }

    /// <summary>
    /// Repoints the product's shortcuts at the freshly installed executable.
    /// </summary>
    public void ReconcileShortcuts(string uiExePath)
    {
        // Writing shortcuts to a missing executable would create dead links, so nothing is
        // touched.
        if (!File.Exists(uiExePath))
        {
            Log.Warn($"Skipping shortcut reconciliation, '{uiExePath}' is missing");
            return;
        }

        foreach (var dir in GetShortcutDirectories())
        {
            if (!Directory.Exists(dir))
            {
                Log.Info($"Skipping shortcut directory '{dir}', it does not exist");
                continue;
            }

            // A directory that is a reparse point is skipped, so writes and deletes do not follow
            // it to another location.
            if (IsReparsePoint(dir))
            {
                Log.Error($"Skipping shortcut directory '{dir}', it is a reparse point");
                continue;
            }

            try
            {
                // Each directory is handled on its own, so a failure in one start-menu group does
                // not stop the others.
                ReconcileDirectory(dir, uiExePath);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Shortcut reconciliation failed for '{dir}'");
            }
        }
    }

    /// <summary>
    /// Removes every shortcut the product owns, including start-menu groups
    /// left empty. Best effort, never throws.
    /// </summary>
    public static void RemoveProductShortcuts(string uiExePath)
    {
        // Only the installation this process runs from may remove the shortcuts
        if (!IsRunningFromPath(uiExePath))
        {
            return;
        }

        // The shared desktop also appears in the directory list, but it must never be deleted even
        // when empty.
        var everyone = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

        foreach (var dir in GetShortcutDirectories())
        {
            try
            {
                // Reparse-point directories are skipped here as well, so deletion never follows a
                // link elsewhere.
                if (!Directory.Exists(dir) || IsReparsePoint(dir))
                {
                    continue;
                }

                RemoveLegacyShortcuts(dir);

                // Emptied start-menu groups are removed, the shared desktop never
                if (!dir.Equals(everyone, StringComparison.OrdinalIgnoreCase)
                    && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Log.Info($"Removing the emptied start-menu group '{dir}'");
                    Directory.Delete(dir);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to remove the product shortcuts in '{dir}'");
            }
        }
    }

    /// <summary>
    /// Tells whether the given path is the directory this process runs from.
    /// </summary>
    internal static bool IsRunningFromPath(string uiExePath)
    {
        // This compares the directory as given with the process directory. A file path such as
        // ...\app.exe would never match ...\ as a directory.
        var dir = NormalizePath(uiExePath);
        var exeDir = NormalizePath(DorlaTorProcess.ExeDir);
        // A path that cannot be normalized counts as a mismatch, so shortcuts are kept rather than
        // removed by mistake.
        if (dir == null || !string.Equals(dir, exeDir, StringComparison.OrdinalIgnoreCase))
        {
            Log.Error(
                $"Not removing shortcuts, running from '{DorlaTorProcess.ExeDir}' " +
                $"but '{uiExePath}' is installed");
            return false;
        }

        return true;
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // Trimming the trailing separator lets "C:\x\" and "C:\x" compare as equal.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception e)
        {
            Log.Error(e, $"Could not normalize '{path}'");
            return null;
        }
    }

    /// <summary>
    /// Removes the product's shortcuts under its current and previous names
    /// from the given directory, together with abandoned temporaries.
    /// </summary>
    internal static void RemoveLegacyShortcuts(string directory)
    {
        // Only temporaries under the current product name are swept, because only those are
        // written by the writer.
        SweepAbandonedTemporaries(directory, DorlaTorProcess.ProductNameForUser);

        foreach (var shortcutPath in new[] { DorlaTorProcess.ProductNameForUser }
            .Concat(KnownProducts.ProductNames)
            .Select(name => Path.Combine(directory, name + ".lnk")))
        {
            try
            {
                if (!File.Exists(shortcutPath))
                {
                    continue;
                }

                if (IsReparsePoint(shortcutPath))
                {
                    Log.Error($"Not removing '{shortcutPath}', it is a reparse point");
                    continue;
                }

                Log.Info($"Removing shortcut '{shortcutPath}'");
                File.Delete(shortcutPath);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to remove '{shortcutPath}'");
            }
        }
    }

    /// <summary>
    /// Removes the temporaries named '{product}.{guid}.lnk' that a crashed
    /// save can leave next to a product shortcut.
    /// </summary>
    private static void SweepAbandonedTemporaries(string directory, string productName)
    {
        // The wildcard matches more than needed, so the filter below keeps only "{name}.{32 hex}".
        // Example: for "App", "App.0123...ef.lnk" (32 hex digits) is removed but "App.backup.lnk"
        // is kept.
        foreach (var stale in Directory.EnumerateFiles(directory, productName + ".*.lnk"))
        {
            var random = Path.GetFileNameWithoutExtension(stale);
            // This skips the product name and the dot after it. A name no longer than the product
            // name leaves nothing to test and is skipped.
            random = random.Length > productName.Length ? random[(productName.Length + 1)..] : null;
            if (random == null || random.Length != 32 || !random.All(Uri.IsHexDigit))
            {
                continue;
            }

            try
            {
                Log.Info($"Removing an abandoned temporary shortcut '{stale}'");
                File.Delete(stale);
            }
            catch (Exception e)
            {
                Log.Warn(e, $"Could not remove '{stale}'");
            }
        }
    }

    /// <summary>
    /// The common desktop comes first. Start-menu groups are added only when CommonPrograms
    /// resolves, and duplicates are removed case-insensitively because file names are
    /// case-insensitive.
    /// </summary>
    private static List<string> GetShortcutDirectories()
    {
        var directories = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
        };

        var commonPrograms = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        if (!string.IsNullOrEmpty(commonPrograms))
        {
            var groupNames = new[] { DorlaTorProcess.ProductNameForUser }.Concat(
                KnownProducts.ProductNames);

            directories.AddRange(groupNames.Select(name => Path.Combine(commonPrograms, name)));
        }

        return directories.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Writes the product-named shortcut in one directory when it or a
    /// shortcut under a previous product name is there, then removes the
    /// previous-named ones.
    /// </summary>
    internal void ReconcileDirectory(string directory, string uiExePath)
    {
        var productNamed = Path.Combine(
            directory,
            DorlaTorProcess.ProductNameForUser + ".lnk");

        SweepAbandonedTemporaries(directory, DorlaTorProcess.ProductNameForUser);

        // Shortcuts under previous product names are replaced by the
        // product-named one
        var previousNames = KnownProducts.ProductNames
            .Select(name => Path.Combine(directory, name + ".lnk"))
            .Where(File.Exists)
            .ToList();

        // Shortcuts are only repointed where one already exists, so a directory the user cleaned
        // up does not get a new one.
        if (previousNames.Count == 0 && !File.Exists(productNamed))
        {
            return;
        }

        if (IsReparsePoint(productNamed))
        {
            Log.Error($"Skipping shortcut '{productNamed}', it is a reparse point");
            return;
        }

        // The time is recorded before the write, so a save that reports success but changes
        // nothing can be detected.
        var lastWriteBefore = File.Exists(productNamed)
            ? File.GetLastWriteTimeUtc(productNamed)
            : (DateTime?)null;

        Log.Info($"Reconciling shortcut '{productNamed}' -> '{uiExePath}'");

        // The product name doubles as the shortcut description.
        _writer.RunInstaller(productNamed, uiExePath, DorlaTorProcess.ProductNameForUser);

        if (!File.Exists(productNamed))
        {
            Log.Error($"Shortcut '{productNamed}' was not written; keeping the previous names");
            return;
        }

        // Without a previous time, the existence check above is the only proof that the write
        // happened.
        if (lastWriteBefore.HasValue
            && File.GetLastWriteTimeUtc(productNamed) == lastWriteBefore.Value)
        {
            // A successful save always bumps the modification time, so an
            // unchanged shortcut means the save silently did nothing
            Log.Error($"Shortcut '{productNamed}' was left unchanged; keeping the previous names");
            return;
        }

        // The old-named shortcut is removed only after the new one exists, so
        // a failed save can never leave the directory without a shortcut
        foreach (var previous in previousNames)
        {
            try
            {
                if (IsReparsePoint(previous))
                {
                    Log.Error($"Not removing '{previous}', it is a reparse point");
                    continue;
                }

                Log.Info($"Removing shortcut left by a previous product name: '{previous}'");
                File.Delete(previous);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to remove '{previous}'");
            }
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (Exception e)
        {
            Log.Warn(e, $"Could not read attributes of '{path}'; treating it as a reparse point");
            return true;
        }
    }
}
