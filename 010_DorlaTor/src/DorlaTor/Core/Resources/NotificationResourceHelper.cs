using DorlaTor.Core.Ipc.Model;
using System;

namespace DorlaTor.Core.Resources
{
    /// <summary>
    /// Builds the errors and notices the service sends to the client from resource keys. They
    /// travel as key names; the client turns each into the text of its language.
    /// </summary>
    public static class NotificationResourceHelper
    {
        public static string ToResourceKey(Enum key)
        {
            return key?.ToString();
        }

        public static ILoginError CreateLoginError(NotificationTitleKeys? title = null, NotificationMessageKeys? message = null)
        {
            return new LoginError { Title = ToResourceKey(title), Message = ToResourceKey(message) };
        }

        /// <summary>
        /// A device-compliance failure: the title is a key, the detail is the checker's own text.
        /// </summary>
        public static ILoginError CreateDpcError(NotificationTitleKeys title, string detail)
        {
            return new LoginError { Title = ToResourceKey(title), Message = detail };
        }

        /// <summary>
        /// A sign-out notice; without a title and message the client shows nothing for it.
        /// </summary>
        public static LogoutNotification CreateLogoutNotification(NotificationTitleKeys? title = null, NotificationMessageKeys? message = null)
        {
            return new LogoutNotification { Title = ToResourceKey(title), Message = ToResourceKey(message) };
        }

        public static UserNotification CreateUserNotification(NotificationMode mode, NotificationTitleKeys title, NotificationMessageKeys message)
        {
            return new UserNotification { Mode = mode, Title = ToResourceKey(title), MessagePt1 = ToResourceKey(message) };
        }
    }
}
