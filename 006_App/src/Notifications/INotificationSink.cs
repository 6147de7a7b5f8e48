/*
 * Defines a one-method contract that takes a string message and returns nothing.
 */
using System.Runtime.CompilerServices;

namespace Notifications
{
    public interface INotificationSink
    {
        void Notify(string message);
    }
}
