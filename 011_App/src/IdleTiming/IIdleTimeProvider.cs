using System;
using System.Threading.Tasks;

namespace IdleTiming;

/// <summary>
/// Gives how long the signed-in user has been idle, for the idle logout. IdleTimeProvider
/// implements it.
/// </summary>
public interface IIdleTimeProvider
{
    Task<TimeSpan> GetCurrentIdleTimeAsync();
}
