using System;

namespace PlapActivity
{
    /// <summary>
    /// Raised when a pre-logon (PLAP) session starts and finishes, so work that must not run during
    /// it can wait. PreLoginStateMachine implements it.
    /// </summary>
    public interface IPlapActivityNotifier
    {
        event Action PlapActivityStarted;

        event Action PlapActivityFinished;
    }
}
