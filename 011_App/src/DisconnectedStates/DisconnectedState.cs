/*
 * A connection state that handles a disconnect by logging the payload as compact JSON, or the word
 * null, and then always invoking xV3JM41ZLL.
 */
namespace DisconnectedStates
{
	using System;
	using Dependencies;
	using Newtonsoft.Json.Linq;
	using NLog;

	public class DisconnectedState : ConnectionStateBase
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		public DisconnectedState(ServiceDependencies dependencies, Action callback)
			: base(dependencies, callback)
		{
		}

		public override void HandleDisconnected(JObject? data = null)
		{
			Log.Info("Handling Disconnected state. Data: {0}", data?.ToString(Newtonsoft.Json.Formatting.None) ?? "null");
			xV3JM41ZLL.Invoke();
		}
	}
}
