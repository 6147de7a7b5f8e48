using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Callbacks of ILoginSvc.
/// </summary>
public interface ILoginSvcCallback
{
    void OnLoginStatusChanged(LoginState state);

    void OnSignOutStart();

    void OnSignOut(LogoutNotification notification);

    void OnInstallationRelatedError(string title, string text);
}
