/*
 * Exception type derived from ConnectionFailedException whose only member is a constructor that
 * forwards a message.
 */
#pragma warning disable MD002
namespace Hosting.Listeners
{
    public class ListenerHost : ConnectionErrors.ConnectionFailedException
    {
        public ListenerHost(string message = null) : base(message)
        {
        }
    }
}
