
/*
 * Declares a single callback for receiving network change notifications.
 */
namespace Callbacks
{
	public interface INetworkChangeListener
	{
		void OnNetworkChanged(NetworkChangeArgs args);
	}
}
