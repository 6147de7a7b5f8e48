/*
 * Event data that pairs an integer code with a message, both fixed at construction and read back
 * through getter methods rather than properties.
 */
using System;

namespace Events
{
    [System.Serializable]
    public class StatusEventArgs : System.EventArgs
    {
        private readonly System.Int32 code;
        private readonly System.String message;

        /// <summary>
        /// Neither argument is checked, so a null message is stored and returned as is.
        /// </summary>
        public StatusEventArgs(Int32 code, System.String message)
        {
            this.code = code;
            this.message = message;
        }

        public System.Int32 GetCode()
        {
            return code;
        }

        public System.String GetMessage()
        {
            return message;
        }
    }
}
