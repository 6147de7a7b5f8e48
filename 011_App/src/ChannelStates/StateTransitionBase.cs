namespace ChannelStates
{
    /// <summary>
    /// Base of ChannelStateTransition: the optional message of a channel change.
    /// </summary>
    public class StateTransitionBase
    {
        public StateTransitionBase(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
