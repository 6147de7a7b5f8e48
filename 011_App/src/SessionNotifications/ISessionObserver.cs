
/*
 * Observer contract, passed the SettingsStore when a session starts and when it ends.
 */
namespace SessionNotifications;

public interface ISessionObserver
{
	internal void OnSessionStarted(SettingsStore session);

	internal void OnSessionEnded(SettingsStore session);
}
