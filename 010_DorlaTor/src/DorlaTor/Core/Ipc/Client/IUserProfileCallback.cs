namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Callbacks of IUserProfileSvc.
/// </summary>
public interface IUserProfileCallback
{
    void OnUserProfileChanged(OnUserProfileChangedArgs args);
}
