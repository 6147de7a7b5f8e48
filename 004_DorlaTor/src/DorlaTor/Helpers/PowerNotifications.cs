using System;
using DorlaTor.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.Helpers
{
    /// <summary>
    /// Hands the power events the main window receives (PowerEventMessage) to the handlers in
    /// OnPowerEvent while subscribed.
    /// </summary>
    public static class PowerNotifications
    {
        public delegate void PowerEventHandler(PowerEventCode powerStatus, nint eventParam);

        private static readonly object Recipient = new object();

        public static PowerEventHandler OnPowerEvent;

        public static void Subscribe()
        {
            Messenger.Default.Register<PowerEventMessage>(Recipient, OnPowerEventMessage);
        }

        public static void Unsubscribe()
        {
            Messenger.Default.Unregister<PowerEventMessage>(Recipient);
        }

        private static void OnPowerEventMessage(PowerEventMessage message)
        {
            OnPowerEvent?.Invoke(message.EventCode, IntPtr.Zero);
        }
    }
}
