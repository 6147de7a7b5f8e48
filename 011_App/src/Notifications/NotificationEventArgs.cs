/*
 * Event data carrying a set of message strings and their source.
 */
using System;

namespace Notifications
{
    public class NotificationEventArgs : EventArgs
    {
        public string[] Messages { get; set; }
        public string Source { get; set; }
    }
}
