using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace NotifySuspension
{
    //Extension of the ObservableCollection that includes the ability to add items in bulk and update the UI once.
    public class NotifySuspendableCollection<T> : ObservableCollection<T>
    {
        private bool notificationsSuspended;

        // Extend to suppress the CollectionChanged notification as long as needed
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs a)
        {
            if (notificationsSuspended)
                return;
            base.OnCollectionChanged(a);
        }

        // Begins the update by disabling the notifications.
        public void SuspendNotifications() => notificationsSuspended = true;

        // Re-enables notifications and the calls a reset to notify the ui it must redraw.
        public void ResumeNotifications()
        {
            notificationsSuspended = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
