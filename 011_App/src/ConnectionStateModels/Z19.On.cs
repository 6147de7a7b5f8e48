using System;

namespace ConnectionStateModels
{
    /// <summary>
    /// Disposable; handlers added through AddStateChangedHandler should be removed before disposal.
    /// </summary>
    public interface IConnectionState : IDisposable
    {
        void AddStateChangedHandler(System.EventHandler handler);
        void RemoveStateChangedHandler(System.EventHandler handler);
        bool IsRunning { get; }
        bool IsActive { get; }
        void SetEnabled(bool enabled);
        /// <summary>
        /// notify false stops without raising the state change event.
        /// </summary>
        void Stop(bool notify = true);
        string StatusText { get; set; }
    }
}
