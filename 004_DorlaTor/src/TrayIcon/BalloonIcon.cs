namespace TrayIcon
{
    /// <summary>
    /// The icon of a tray balloon; the values are those of WinForms' ToolTipIcon, which shows it.
    /// </summary>
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error,
    }
}
