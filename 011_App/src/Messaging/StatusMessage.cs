namespace Messaging
{
    /// <summary>
    /// A message reported by the tunnel management interface.
    /// </summary>
    public partial class StatusMessage
    {
        /// <summary>
        /// The type of this message.
        /// </summary>
        private MessageType messageType;

        /// <summary>
        /// A string possibly containing additional information about the message.
        /// </summary>
        private string message;

        /// <summary>
        /// Additional information about the message.
        /// </summary>
        private string[] arguments;

        /// <summary>
        /// Create a new message of a specific type.
        /// </summary>
        /// <param name="type">The type of the message.</param>
        /// <param name="infoStr">Information string.</param>
        /// <param name="infoArr">Array with information about the message.</param>
        internal StatusMessage(MessageType type, string infoStr, string[] infoArr)
        {
            // The constructor stores its arguments as given, without checks, so Message and
            // GetArguments() return exactly what the caller passed, null included.
            messageType = type;
            message = infoStr;
            arguments = infoArr;
        }

        /// <summary>
        /// The information string of this message.
        /// </summary>
        public string Message { get { return message; } }

        /// <summary>
        /// The type of the message.
        /// </summary>
        public MessageType GetMessageType() { return messageType; }

        /// <summary>
        /// Maps a management-interface message keyword to its MessageType. Matching is exact and
        /// case-sensitive, so "state" or " STATE" falls through to Unknown.
        /// </summary>
        public static MessageType ParseMessageType(string type)
        {
            switch (type)
            {
                case "ECHO":
                    return MessageType.Echo;

                case "FATAL":
                    return MessageType.Fatal;

                case "HOLD":
                    return MessageType.Hold;

                case "INFO":
                    return MessageType.Info;

                case "LOG":
                    return MessageType.Log;

                case "NEED-STR":
                    return MessageType.NeedStr;

                case "STATE":
                    return MessageType.State;

                case "PASSWORD":
                    return MessageType.Password;
            }

            // Any keyword not listed above, including an empty string, yields Unknown rather than
            // throwing, so callers must handle Unknown. A null type also reaches here, since no
            // case matches null.
            return MessageType.Unknown;
        }

        /// <summary>
        /// The information array of the message.
        /// </summary>
        public string[] GetArguments() { return arguments; }
    }
}
