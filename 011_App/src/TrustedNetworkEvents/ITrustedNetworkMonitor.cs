/*
 * Reports whether a trusted network is connected and monitored, and raises a disconnect event.
 * Handlers attach through the event or through the add and remove methods.
 */
using System;

namespace TrustedNetworkEvents
{
	public interface ITrustedNetworkMonitor
	{
		event EventHandler OnTrustedNetworkDisconnected;

		bool IsConnectedToTrustedNetwork();

		bool IsMonitoring();

		void AddDisconnectHandler(EventHandler handler);

		void RemoveDisconnectHandler(EventHandler handler);
	}
}
