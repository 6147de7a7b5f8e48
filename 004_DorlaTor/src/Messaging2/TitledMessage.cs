/*
 * Defines an MVVM Light messenger message that carries a title and a body text. The title is a
 * property, while the body is read and written through a method pair.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Runtime.CompilerServices;

namespace Messaging2
{
    public class TitledMessage
    : MessageBase
    {
        private string title;
        private string body;

        public string Title
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return title;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                title = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetBody()
        {
            return body;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBody(string value)
        {
            body = value;
        }
    }
}
