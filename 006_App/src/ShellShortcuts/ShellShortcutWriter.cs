using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using App.Launching;
using NLog;

namespace ShellShortcuts;

/// <summary>
/// Creates Windows shell shortcuts (.lnk) through the shell's WScript.Shell
/// implementation.
/// </summary>
internal class ShellShortcutWriter : IInstallerLauncher
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

#pragma warning disable CA1416
    /// <inheritdoc />
    public void RunInstaller(string shortcutPath, string targetPath, string description)
    {
        // WScript.Shell is created through COM by ProgID, and this writer refuses to run outside a
        // single-threaded apartment.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            throw new InvalidOperationException(
                $"{nameof(ShellShortcutWriter)} requires an STA thread");
        }

        var directory = Path.GetDirectoryName(shortcutPath)
            ?? throw new ArgumentException($"'{shortcutPath}' has no directory", nameof(shortcutPath));

        // The shell reports success only after the file has been written, so
        // save to a unique sibling and move it over the old shortcut. A
        // failure inside then leaves the old shortcut untouched, and a
        // crashed run does no longer collide with its successor
        var temporaryPath = Path.Combine(
            directory,
            $"{Path.GetFileNameWithoutExtension(shortcutPath)}.{Guid.NewGuid():N}.lnk");

        try
        {
            // The shell writes the temporary file, not the real shortcut, so a failed save leaves
            // the existing shortcut as it was.
            Save(temporaryPath, targetPath, description);

            // The move below needs a real file, so a save that reports success but writes nothing
            // is turned into an exception here.
            if (!File.Exists(temporaryPath))
            {
                throw new IOException(
                    $"The shell reported a successful save but left no file at '{temporaryPath}'");
            }

            // Overwriting replaces the old shortcut in one step, so readers see either the old
            // file or the new one.
            File.Move(temporaryPath, shortcutPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone and this does nothing; after a
            // failure it clears the leftover file.
            DeleteIfPresent(temporaryPath);
        }
    }

    private static void Save(string shortcutPath, string targetPath, string description)
    {
        var wshType = Type.GetTypeFromProgID("WScript.Shell", throwOnError: false)
            ?? throw new InvalidOperationException(
                "WScript.Shell is not registered on this host");

        var wshShell = Activator.CreateInstance(wshType)
            ?? throw new InvalidOperationException(
                "Could not create a WScript.Shell instance");

        object shortcut = null;
        try
        {
            // Save is called with the temporary path, so the shell object is bound to the
            // GUID-named sibling file.
            shortcut = ((dynamic)wshShell).CreateShortcut(shortcutPath);

            ((dynamic)shortcut).TargetPath = targetPath;

            ((dynamic)shortcut).Description = description;

            // The shortcut icon is the executable's embedded icon
            ((dynamic)shortcut).IconLocation = targetPath + ",0";

            ((dynamic)shortcut).Save();
        }
        finally
        {
            // The shortcut is released before the shell that created it; either may still be null
            // if creation failed.
            Release(shortcut);
            Release(wshShell);
        }
    }
#pragma warning restore CA1416

    private static void Release(object comObject)
    {
        if (comObject == null)
        {
            return;
        }

        try
        {
            // Release failures are only logged, so they never hide the result of the save.
            Marshal.ReleaseComObject(comObject);
        }
        catch (Exception e)
        {
            Log.Warn(e, "Could not release a shell COM object");
        }
    }

    private static void DeleteIfPresent(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e)
        {
            Log.Warn(e, $"Could not remove the temporary shortcut '{path}'");
        }
    }
}
