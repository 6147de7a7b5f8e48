namespace AsyncOperationArgs
{
    /// <summary>
    /// The handle of a dialled RAS tunnel that ConnectionCompletedEventArgs carries; nothing built
    /// reads a member of it.
    /// </summary>
    public sealed class TunnelHandle
    {
    }
}
