namespace DhcpRouteCleanup;

public partial class DhcpRegistryWatcher
{
	/// <summary>
	/// The REG_NOTIFY_CHANGE_* flags RegNotifyChangeKeyValue takes.
	/// </summary>
	public enum RegistryNotifyFilter : uint
	{
		ChangeName = 1,
		ChangeLastSet = 4,
		ThreadAgnostic = 0x10000000
	}
}
