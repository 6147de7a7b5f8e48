using DorlaTor.Helpers;
using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.Messages
{
    /// <summary>A WM_POWERBROADCAST event the main window received.</summary>
    public class PowerEventMessage : MessageBase
    {
        public PowerEventMessage(PowerEventCode eventCode)
        {
            EventCode = eventCode;
        }

        public PowerEventCode EventCode { get; }
    }
}
