/*
 * Immutable result of an internet connectivity check, built only through Connected, which carries
 * no error, or Failed, which carries one; both keep a message.
 */
using DorlaTor.Core.EventReporters;

namespace InternetStatusEvents
{
    public class InternetStatusEvent
    {
        private readonly bool isConnected;

        private readonly InternetStatusError? error;

        private readonly string message;

        public bool IsConnected()
        {
            return isConnected;
        }

        /// <summary>
        /// Null exactly when the event came from Connected.
        /// </summary>
        public InternetStatusError? GetError()
        {
            return error;
        }

        public string GetMessage()
        {
            return message;
        }

        private InternetStatusEvent(bool success, InternetStatusError? statusError, string text)
        {
            isConnected = success;
            error = statusError;
            message = text;
        }

        public static InternetStatusEvent Connected(string text)
        {
            return new InternetStatusEvent(success: true, null, text);
        }

        public static InternetStatusEvent Failed(InternetStatusError statusError, string text)
        {
            return new InternetStatusEvent(success: false, statusError, text);
        }
    }
}
