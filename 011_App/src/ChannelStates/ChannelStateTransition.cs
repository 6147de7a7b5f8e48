/*
 * Records a channel's move from one sdpv2 ChannelState to another, along with an optional message
 * that is passed to StateTransitionBase. Both states are set once in the constructor, and the
 * private setters stop other code from changing them afterwards.
 */
namespace ChannelStates
{
    public class ChannelStateTransition : StateTransitionBase
    {
        private sdpv2.api.constants.ChannelState oldState;
        private sdpv2.api.constants.ChannelState newState;

        public ChannelStateTransition(sdpv2.api.constants.ChannelState previous, sdpv2.api.constants.ChannelState current, string message = null) : base(message)
        {
            OldState = previous;
            NewState = current;
        }

        public sdpv2.api.constants.ChannelState OldState
        {
            get
            {
                return oldState;
            }
            private set
            {
                oldState = value;
            }
        }

        public sdpv2.api.constants.ChannelState NewState
        {
            get
            {
                return newState;
            }
            private set
            {
                newState = value;
            }
        }
    }
}
