/*
 * Wraps a UI callback object and keeps a multicast handler list that callers add to and remove
 * from without locks, and that is raised all at once.
 */
using System;
using System.Threading;
using DorlaTor.Core.Ipc.Client;

namespace UiCallbacks
{
    public class CallbackGateway : CallbackProxyBase<ISvcToUiCallbacks>
    {
        private readonly ISvcToUiCallbacks _uiClientCallback;
        /// <summary>
        /// Holds the handlers registered through AddStatusChanged; it is written only through
        /// UpdateHandlers.
        /// </summary>
        private EventHandler _onCurrentClientDisconnectedEvent;

        public CallbackGateway(ISvcToUiCallbacks uiClientCallback)
        {
            _uiClientCallback = uiClientCallback;
        }

        public ISvcToUiCallbacks GetCallbacks()
        {
            return _uiClientCallback;
        }

        public void AddStatusChanged(EventHandler handler)
        {
            UpdateHandlers(current => (EventHandler)Delegate.Combine(current, handler));
        }

        public void RemoveStatusChanged(EventHandler handler)
        {
            UpdateHandlers(current => (EventHandler)Delegate.Remove(current, handler));
        }

        public void RaiseStatusChanged()
        {
            // The field is read once, so a concurrent removal cannot cause a null invocation.
            _onCurrentClientDisconnectedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A compare-and-swap loop stores the new delegate only if the field still holds the
        /// snapshot; otherwise it retries from the value another thread wrote, so no concurrent add
        /// or remove is lost.
        /// </summary>
        private void UpdateHandlers(Func<EventHandler, EventHandler> update)
        {
            EventHandler snapshot;
            EventHandler current = _onCurrentClientDisconnectedEvent;
            do
            {
                snapshot = current;
                current = Interlocked.CompareExchange(ref _onCurrentClientDisconnectedEvent, update(snapshot), snapshot);
            }
            while (!ReferenceEquals(current, snapshot));
        }
    }
}
