namespace IpcClients
{
    /// <summary>
    /// Commands that the main service sends to the helper service; each has one registered handler.
    /// </summary>
    public enum CommandId
    {
        ServiceStopRequest,
    }
}
