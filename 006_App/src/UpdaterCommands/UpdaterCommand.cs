/*
 * Carries the outcome of one updater decision, built only through three static factories because
 * every setter is private. A noop leaves every field at its default, a failure sets just the error
 * code and message, and a launch sets just the kind, path and arguments. A failure is told apart
 * from a noop only by its non-null error code, since both keep the default kind.
 */
using DorlaTor.Core.Updater;

namespace UpdaterCommands;

/// <summary>
/// What the updater does for one invocation: nothing, launch another updater, or fail.
/// </summary>
internal sealed class UpdaterCommand
{
    private UpdaterCommandKind kind;
    private string path;
    private string[] arguments;
    /// <summary>
    /// Null unless CreateFailure set it, and even then it may be ErrorCode.None, which the resolver
    /// returns for some failures.
    /// </summary>
    private ErrorCode? errorCode;
    private string message;

    public UpdaterCommandKind GetKind()
    {
        return kind;
    }

    private void SetKind(UpdaterCommandKind value)
    {
        kind = value;
    }

    public string GetPath()
    {
        return path;
    }

    private void SetPath(string value)
    {
        path = value;
    }

    public string[] GetArguments()
    {
        return arguments;
    }

    private void SetArguments(string[] value)
    {
        arguments = value;
    }

    public ErrorCode? GetErrorCode()
    {
        return errorCode;
    }

    private void SetErrorCode(ErrorCode? value)
    {
        errorCode = value;
    }

    public string GetMessage()
    {
        return message;
    }

    private void SetMessage(string value)
    {
        message = value;
    }

    public static UpdaterCommand CreateNoop()
    {
        return new UpdaterCommand();
    }

    public static UpdaterCommand CreateFailure(ErrorCode errorCode, string message)
    {
        var command = new UpdaterCommand();
        command.SetErrorCode(errorCode);
        command.SetMessage(message);
        return command;
    }

    public static UpdaterCommand CreateLaunch(UpdaterCommandKind kind, string path, string[] arguments)
    {
        var command = new UpdaterCommand();
        command.SetKind(kind);
        command.SetPath(path);
        command.SetArguments(arguments);
        return command;
    }
}
