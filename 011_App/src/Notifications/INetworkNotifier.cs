/*
 * Contract for adding and removing two kinds of change handlers, and for asking whether the source
 * is available and running.
 */
namespace Notifications {
    public interface INetworkNotifier {
        void AddConnectionChanged(System.EventHandler handler);
        void RemoveConnectionChanged(System.EventHandler handler);
        void AddNetworksChanged(System.EventHandler handler);
        void RemoveNetworksChanged(System.EventHandler handler);

        bool IsAvailable();
        bool IsRunning {
            get;
        }
    }
}
