/*
 * MvvmLight message with a title and a first message part, the latter stored privately behind get
 * and set methods.
 */
using GalaSoft.MvvmLight.Messaging;

namespace TitledMessages
{
    public class TitledMessage : MessageBase
    {
        private string messagePart1;

        public string Title { get; set; }

        public string GetMessagePart1()
        {
            return messagePart1;
        }

        public void SetMessagePart1(string value)
        {
            messagePart1 = value;
        }
    }
}
