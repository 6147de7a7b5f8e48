/*
 * Holds a message's kind, text and argument array, set by the internal constructor and read
 * through getters, and maps a request keyword to its MessageKind.
 */
namespace Messaging
{
    public partial class Message
    {
        MessageKind kind;
        string text;
        string[] arguments;

        internal Message(MessageKind tp, string mess, string[] prms) { kind = tp; text = mess; arguments = prms; }
        public MessageKind GetKind() => this.kind;
        public string GetText() => text;
        /// <summary>
        /// Matching is exact and case-sensitive, so "info" does not match; note "NEED-STR" maps to
        /// NEED_STR.
        /// </summary>
        public static MessageKind ParseKind(string requestLine)
        {
            switch (requestLine)
            {
                case "INFO":
                    return MessageKind.INFO;
                case "LOG":
                    return MessageKind.LOG;
                case "PASSWORD":
                    return MessageKind.PASSWORD;
                case "NEED-STR":
                    return MessageKind.NEED_STR;
                case "ECHO":
                    return MessageKind.ECHO;
                case "HOLD":
                    return MessageKind.HOLD;
                case "STATE":
                    return MessageKind.STATE;
                case "FATAL":
                    return MessageKind.FATAL;
            }
            // Any unmatched string, including empty or null, falls back to ERROR rather than
            // throwing.
            return MessageKind.ERROR;
        }

        /// <summary>
        /// Returns the stored array itself, so a caller's edits change this message's arguments.
        /// </summary>
        public string[] GetArguments() => arguments;
    }
}
