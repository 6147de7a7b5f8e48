namespace MessageLogging
{
    public partial class LogMessage
    {
        /// <summary>
        /// The opcode of a management-interface notification, as ParseKind names it.
        /// </summary>
        public enum MessageKind
        {
            unknown,
            echo,
            fatal_error,
            hold,
            info,
            log_line,
            need_str,
            state_line,
            verification_needed,
        }
    }
}
