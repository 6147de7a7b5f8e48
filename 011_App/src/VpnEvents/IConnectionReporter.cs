namespace VpnEvents
{
    /// <summary>
    /// The connection that reports a state change to an IVpnConnectionListener; the listener is
    /// handed it and calls nothing on it.
    /// </summary>
    public interface IConnectionReporter
    {
    }
}
