namespace VpnCore.Sessions
{
    /// <summary>
    /// The result an IResultSource gives; nothing built reads a member of it.
    /// </summary>
    public class SessionResult
    {
    }
}
