using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when the user profile changes.
/// </summary>
public class OnUserProfileChangedArgs
{
    public UserProfile userProfile { get; set; }

    public bool syncedWithSdpc { get; set; }
}
