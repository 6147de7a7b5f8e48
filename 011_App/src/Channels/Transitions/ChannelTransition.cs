/*
 * Exception that records the channel state being left and the state being entered, along with an
 * optional message; both states are fixed at construction because their setters are private.
 */
#pragma warning disable MD002
namespace Channels.Transitions
{
    public class ChannelTransition : ConnectionErrors.ConnectionFailedException
    {
        public ChannelTransition(sdpv2.api.constants.ChannelState fromState, sdpv2.api.constants.ChannelState toState, string message = null) : base(message)
        {
            FromState = fromState;
            ToState = toState;
        }
        public sdpv2.api.constants.ChannelState FromState { get; private set; }

        public sdpv2.api.constants.ChannelState ToState { get; private set; }
    }
}
