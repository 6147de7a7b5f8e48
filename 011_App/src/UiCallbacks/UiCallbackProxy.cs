/*
 * Holds a single UI callback client and lets subscribers register for a Changed notification,
 * which fires only when RaiseChanged is called.
 */
using System;
using DorlaTor.Core.Ipc.Client;
using App.Ipc;

namespace UiCallbacks
{
    public class UiCallbackProxy : IHolder<ISvcToUiCallbacks>
    {
        readonly ISvcToUiCallbacks _uiClient;

        public UiCallbackProxy(ISvcToUiCallbacks client)
        {
            _uiClient = client;
        }

        /// <summary>
        /// Always returns the client passed to the constructor.
        /// </summary>
        public ISvcToUiCallbacks GetValue() => _uiClient;

        private event EventHandler Changed;

        public void AddChangedHandler(EventHandler handler)
        {
            Changed += handler;
        }

        public void RemoveChangedHandler(EventHandler handler)
        {
            Changed -= handler;
        }

        public void RaiseChanged()
        {
            // With no handlers registered, this does nothing.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
