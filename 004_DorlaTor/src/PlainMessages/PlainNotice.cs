/*
 * MvvmLight message with no payload; its type alone is the signal.
 */
namespace PlainMessages
{
    using GalaSoft.MvvmLight.Messaging;

    public class PlainNotice : MessageBase
    {
    }
}
