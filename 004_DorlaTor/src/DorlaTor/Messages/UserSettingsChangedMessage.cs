/*
 * MvvmLight message with no payload; its type alone is the signal.
 */
namespace DorlaTor.Messages
{
    using GalaSoft.MvvmLight.Messaging;

    internal class UserSettingsChangedMessage : MessageBase
    {
    }
}
