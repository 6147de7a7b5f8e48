namespace App.Launching
{
    /// <summary>Writes a shell shortcut (ShellShortcuts/ShellShortcutWriter.cs).</summary>
    public interface IInstallerLauncher
    {
        void RunInstaller(string shortcutPath, string targetPath, string description);
    }
}
