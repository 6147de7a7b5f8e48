namespace DorlaTor.Service.PreLogonAccess.IPC.api.model
{
    /// <summary>
    /// Kind of a message on the pre-logon provider's pipe: the provider's start request, the
    /// service's answer to it, and status reports.
    /// </summary>
    public enum PlapIpcMessageType
    {
        Start,
        StartResponse,
        Status,
    }
}
