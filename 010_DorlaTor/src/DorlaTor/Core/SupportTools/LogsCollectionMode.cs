namespace DorlaTor.Core.SupportTools
{
    /// <summary>
    /// Who asked for a logs collection, as LogsCollectionService tells them apart.
    /// </summary>
    public enum LogsCollectionMode
    {
        /// <summary>
        /// The SDP, with a support ticket: the steps run with verbose execution details and the
        /// analytics events carry the request id; the statuses are only logged and no completion
        /// reaches the UI.
        /// </summary>
        Manual,

        /// <summary>
        /// The user, from the client's troubleshooting window: every status and the completion are
        /// forwarded to the UI.
        /// </summary>
        Automatic,

        SupportTicket,
        FireFlyLogs,

        // The same modes under the names their senders use.
        CliTroubleshoot = Automatic,
        AutoLogsCollectionWithSupportTicket = Manual,
    }
}
