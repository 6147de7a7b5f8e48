namespace DorlaTor.Core.SupportTools
{
    /// <summary>
    /// Who asked for a logs collection.
    /// </summary>
    public enum LogsCollectionMode
    {
        /// <summary>
        /// The user, from the client.
        /// </summary>
        Manual,

        /// <summary>
        /// The SDP, with a support ticket.
        /// </summary>
        Automatic,

        CliTroubleshoot,
        SupportTicket,
        FireFlyLogs,

        // The same mode under the other name the callers use.
        AutoLogsCollectionWithSupportTicket = Automatic,
    }
}
