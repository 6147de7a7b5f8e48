/*
 * A generic contract for reading a current value and subscribing to its change notifications.
 */
namespace EventSources
{
	using System;

	public interface IEventSource<
		T>
	{

		#region Methods

		T GetCurrent();

		void AddChangedHandler(
						EventHandler handler);

		void RemoveChangedHandler(
						EventHandler handler);

		#endregion
	}
}
