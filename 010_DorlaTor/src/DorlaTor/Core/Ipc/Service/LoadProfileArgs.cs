namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of IUserProfileSvc.LoadProfile.
/// </summary>
public class LoadProfileArgs
{
    public int clientPid { get; set; }

    public string userProfileDir { get; set; }
}
