/*
 * Exception type whose constructor passes its optional message to ConnectionFailedException.
 */
#pragma warning disable MD002
namespace Hosting.Sessions
{
    public class SessionHost : ConnectionErrors.ConnectionFailedException
    {
        public SessionHost(string message = null) : base(message)
        {
        }
    }
}
