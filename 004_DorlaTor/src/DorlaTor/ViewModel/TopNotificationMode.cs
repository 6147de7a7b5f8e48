/*
 * Four display modes for a top notification: alert, expired, positive and info.
 */
namespace DorlaTor.ViewModel
{
    public enum TopNotificationMode
    {
        Alert,
        Expired,
        Positive,
        Info,
    }
}
