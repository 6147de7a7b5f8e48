using SettingsStorage;
using System.Threading.Tasks;

namespace SessionEvents
{
    /// <summary>
    /// Told when a user session starts (before and after the sign-in completes) and when it ends,
    /// with the session's settings.
    /// </summary>
    public interface ISessionListener
    {
        Task OnSessionStarting(SettingsStore session);

        Task OnSessionStarted(SettingsStore session);

        void OnSessionEnded(SettingsStore session);
    }
}
