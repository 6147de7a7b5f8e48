namespace gGCanfNTQBU0ct8kqlWM
{
    /// <summary>
    /// The result an IResultSource gives; nothing built reads a member of it.
    /// </summary>
    public class SessionResult
    {
    }
}
