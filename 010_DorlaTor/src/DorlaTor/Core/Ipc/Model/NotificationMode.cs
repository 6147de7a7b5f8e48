namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// How a user notification is shown: its colour and urgency.
/// </summary>
public enum NotificationMode
{
    Info,
    Positive,
    Expired,
    Alert,
    /// <summary>A quiet notice in the status area.</summary>
    Statusbar
}
