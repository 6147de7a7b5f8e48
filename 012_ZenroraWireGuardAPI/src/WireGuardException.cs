/*
 * A Win32Exception that records which operation failed and adds it, with the error code, to the
 * system message.
 */
using System.ComponentModel;

namespace Zenrora.WireGuard.API;

public sealed class WireGuardException : Win32Exception
{
    public WireGuardException(string operation, int win32Error)
        : base(win32Error)
    {
        Operation = operation;
    }

    public string Operation { get; }

    public override string Message => $"{Operation} failed (Win32 error {NativeErrorCode}): {base.Message}";
}
