namespace Lifecycle
{
	public enum LifecycleState
	{
		Created,
		Initialized,
		Running
	}
}
