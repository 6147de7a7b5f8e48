using System;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// Opening the SDP channel failed because the SDP answered with an error event; the event is
    /// kept so callers can tell why.
    /// </summary>
    public class SdpChannelEventException : Exception
    {
        public SdpChannelEventException(Message eventMessage, string message) : base(message)
        {
            EventMessage = eventMessage;
        }

        public Message EventMessage { get; }
    }
}
