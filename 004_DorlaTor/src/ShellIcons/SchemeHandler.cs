using Microsoft.Win32;

namespace ShellIcons
{
    /// <summary>
    /// Registers the UI as the handler of a URL scheme for the current user
    /// (HKCU\Software\Classes\&lt;scheme&gt;), so that schema://... links start it with the link as
    /// its argument. The updater removes these keys at uninstall.
    /// </summary>
    public static class SchemeHandler
    {
        public static void RegisterUriScheme(string scheme, string description, string exePath)
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme);
            key.SetValue(string.Empty, "URL:" + description);
            key.SetValue("URL Protocol", string.Empty);
            using (var icon = key.CreateSubKey("DefaultIcon"))
            {
                icon.SetValue(string.Empty, "\"" + exePath + "\",0");
            }
            using (var command = key.CreateSubKey(@"shell\open\command"))
            {
                command.SetValue(string.Empty, "\"" + exePath + "\" \"%1\"");
            }
        }
    }
}
