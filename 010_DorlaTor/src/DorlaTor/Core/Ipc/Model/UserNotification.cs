namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// A message the service asks the client to show to the user.
/// </summary>
public class UserNotification
{
    public string Title { get; set; }

    public string MessagePt1 { get; set; }

    public string MessagePt2 { get; set; }
}
