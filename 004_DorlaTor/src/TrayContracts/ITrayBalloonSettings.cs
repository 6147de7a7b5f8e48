/*
 * Contract that exposes the session mode used as BaloonPriority.
 */
using DorlaTor.Enums;

namespace TrayContracts
{
    interface ITrayBalloonSettings
    {
        SessionMode BaloonPriority { get; }
    }
}
