namespace LanIsolation
{
    /// <summary>
    /// Why LAN blocking is applied: automatically (on a connection or adapter change) or as part
    /// of switching the blocking rule group.
    /// </summary>
    public enum ApplyReason
    {
        Auto,
        Blocking,
    }
}
