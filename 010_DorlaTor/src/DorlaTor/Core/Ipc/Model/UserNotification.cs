namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// A message the service asks the client to show to the user.
/// </summary>
public class UserNotification
{
    public string Title { get; set; }

    public string MessagePt1 { get; set; }

    public string MessagePt2 { get; set; }

    public NotificationMode Mode { get; set; }

    /// <summary>Values put in place of the %name% marks in the title and message.</summary>
    public System.Collections.Generic.Dictionary<string, string> Parameters { get; set; }
}
