using DorlaTor.Core.Sdp;

namespace Identity
{
    /// <summary>
    /// Told when a user's SDP session starts and when it ends.
    /// </summary>
    public interface ISessionEventSink
    {
        void OnSessionStarted(Session session);

        void OnSessionEnded(Session session);
    }
}
