namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Why a sign-in failed, as the client shows it.
/// </summary>
public interface ILoginError
{
    string Title { get; }

    string Message { get; }
}
