namespace mbW8wmG614viuHR3SdX
{
    /// <summary>
    /// Base of ChannelStateTransition: the optional message of a channel change.
    /// </summary>
    public class SpRsauGoZXXt4ZtQDUP
    {
        public SpRsauGoZXXt4ZtQDUP(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
