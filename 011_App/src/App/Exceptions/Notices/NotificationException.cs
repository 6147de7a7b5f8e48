/*
 * A SwgStateException subtype that only forwards its optional message to the base.
 */
using DorlaTor.Core.SwgAlwaysOn.Exceptions;

namespace App.Exceptions.Notices
{
    public class NotificationException : SwgStateException
    {
        public NotificationException(string message = null) : base(message)
        {

        }
    }

}
