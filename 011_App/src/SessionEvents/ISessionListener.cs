using System.Threading.Tasks;
using SettingsStorage;

namespace SessionEvents2
{
    /// <summary>
    /// Told by the login service when a user session starts and ends; the session's settings
    /// store identifies the user.
    /// </summary>
    public interface ISessionListener
    {
        Task OnSessionStarting(SettingsStore session);

        Task OnSessionStarted(SettingsStore session);

        void OnSessionEnded(SettingsStore session);
    }
}
