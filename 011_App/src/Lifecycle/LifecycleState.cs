namespace Lifecycle
{
	public enum LifecycleState
	{
		Created,
		Initialized,
		Running, YQFmYYTER3G = Created, Y7oFYLHDCBA = Initialized, FMTFY0wj5ER = Running // the names SwgAgent.SwgManager reads
	}
}
