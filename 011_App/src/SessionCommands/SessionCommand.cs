namespace SessionCommands
{
    /// <summary>
    /// A command that ISessionManager.SendCommand sends over the session; nothing built reads a
    /// member of it.
    /// </summary>
    public class SessionCommand
    {
    }
}
