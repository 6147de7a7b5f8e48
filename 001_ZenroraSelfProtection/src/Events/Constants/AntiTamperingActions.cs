/*
 * Maps a numeric action code to the text used in event messages: 0 gives Allowed, 1 gives Blocked,
 * and any other code gives Unknown.
 */
namespace Zenrora.SelfProtection.Events.Constants;

public static class AntiTamperingActions
{
    public const uint ACTION_ALLOW = 0;
    public const uint ACTION_BLOCK = 1;

    public const string ACTION_TEXT_ALLOWED = "Allowed";
    public const string ACTION_TEXT_BLOCKED = "Blocked";
    public const string ACTION_TEXT_UNKNOWN = "Unknown";

    public static string ToActionText(uint action)
    {
        return action switch
        {
            ACTION_ALLOW => ACTION_TEXT_ALLOWED,
            ACTION_BLOCK => ACTION_TEXT_BLOCKED,
            _ => ACTION_TEXT_UNKNOWN
        };
    }
}
