using Networking.InterfaceMetrics;

namespace MessageLogging
{
    /// <summary>
    /// Represents a command received from the OpenVPN management interface.
    /// Each command consists of an opcode (what kind of info it is), a human-readable message,
    /// and an optional array of parameters.
    /// </summary>
    public partial class LogMessage
    {
        private readonly MessageKind kind;
        private readonly string message;
        private readonly string[] details;

        /// <summary>
        /// Arguments are stored as given without checks, so message and details may be null if the
        /// caller passes null.
        /// </summary>
        internal LogMessage(MessageKind kind, string message, string[] details)
        {
            this.kind = kind;
            this.message = message;
            this.details = details;
        }

        /// <summary>
        /// The human-readable message from the OpenVPN with the opcode removed.
        /// </summary>
        public string Message => message;

        public MessageKind GetKind()
        {
            return kind;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "info" or " INFO" falls through to unknown
        /// rather than throwing; any opcode not listed here, including null, also yields unknown.
        /// </summary>
        public static MessageKind ParseKind(string opcode)
        {
            return opcode switch
            {
                "ECHO" => MessageKind.echo,
                "FATAL" => MessageKind.fatal_error,
                "HOLD" => MessageKind.hold,
                "INFO" => MessageKind.info,
                "LOG" => MessageKind.log_line,
                "NEED-STR" => MessageKind.need_str,
                "STATE" => MessageKind.state_line,
                "PASSWORD" => MessageKind.verification_needed,
                _ => MessageKind.unknown,
            };
        }

        /// <summary>
        /// The parameters included with the command.
        /// </summary>
        public string[] GetDetails()
        {
            // Returns the stored array itself, so a caller that writes into it changes the details
            // seen by every later reader of this message.
            return details;
        }
    }
}
