/*
 * Carries a channel state transition as an exception. The constructor records the state left and
 * the state entered, which the getters return unchanged. The optional message goes to the
 * SwgStateException base.
 */
using System.Net.Sockets;
using DorlaTor.Core.SwgAlwaysOn.Exceptions;

using Protocol = sdpv2.api.constants.ChannelState;

namespace App.Events.ChannelState
{
    public class ChannelStateChangeArgs : SwgStateException
    {
        private readonly Protocol _fromState;
        private readonly Protocol _toState;

        public ChannelStateChangeArgs(Protocol fromState, Protocol toState, string message = null) : base(message)
        {
            _fromState = fromState;
            _toState = toState;
        }

        public Protocol GetFromState()
        {
            return _fromState;
        }

        public Protocol GetToState()
        {
            return _toState;
        }
    }
}
