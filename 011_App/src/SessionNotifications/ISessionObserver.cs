using WrlEHCDuByTGqtmtfRr;

namespace SessionNotifications;

/// <summary>
/// Both members are internal, so only code in this assembly can implement or call them.
/// </summary>
public interface ISessionObserver
{
	internal void OnSessionStarted(RE54naDL74SMDKVrK7u session);

	internal void OnSessionEnded(RE54naDL74SMDKVrK7u session);
}
