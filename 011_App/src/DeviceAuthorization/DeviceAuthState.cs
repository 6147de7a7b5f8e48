/*
 * Enumerates device authorization states with fixed values 0 through 5.
 */
namespace DeviceAuthorization
{
    public enum DeviceAuthState
    {
        Start = 0,
        Stop = 1,
        ClientIdReceived = 2,
        DeviceCodeReceived = 3,
        PollingSucceeded = 4,
        Error = 5,
    }
}
