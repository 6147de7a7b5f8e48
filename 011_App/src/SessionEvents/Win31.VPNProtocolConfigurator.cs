using DorlaTor.Core.Ipc.Model;

namespace SessionEvents
{
    /// <summary>
    /// Members are internal, so only code in this assembly can implement or call them.
    /// </summary>
    public interface ISessionEventListener
    {
        internal void OnSessionStarting(SessionModels.SessionEventArgs args);
        internal void OnSessionStarted(SessionModels.SessionEventArgs args);
        internal void OnSessionEnded(SessionModels.SessionEventArgs args);
    }
}
