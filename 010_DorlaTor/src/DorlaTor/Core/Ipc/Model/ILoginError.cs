namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// A login failure as the client shows it: a title and the service's message.
/// </summary>
public interface ILoginError
{
    string Title { get; }

    string Message { get; }
}
