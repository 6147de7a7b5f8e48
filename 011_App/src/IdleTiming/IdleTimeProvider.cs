using DorlaTor.Core.Ipc.Client;

namespace IdleTiming;

/// <summary>
/// User idle time provider.
/// This provider is able to get the current user's idle time and allows  setting it to whatever you want.
/// It is useful in cases when a user was active but doesn't interact with the mouse or keyboard.
/// </summary>
public class IdleTimeProvider : IIdleTimeProvider
{
    private TimeSpan _time;
    private DateTime _setTime;
    private static readonly TimeSpan MaxTimeout = TimeSpan.FromSeconds(30);
    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="IdleTimeProvider"/> class.
    /// </summary>
    public IdleTimeProvider()
    {
        _time = TimeSpan.Zero;
        _setTime = DateTime.MinValue;
    }

    /// <inheritdoc />
    public Task<TimeSpan> GetCurrentIdleTimeAsync()
    {
        lock (_lock)
        {
            var now = DateTime.Now;
            if (_setTime == DateTime.MinValue)
            {
                // Before any SetIdleTime call the idle time is always zero.
                return Task.FromResult(TimeSpan.Zero);
            }

            var diff = now - _setTime;
            // A value set more than 30 seconds ago is treated as stale and reports zero idle time.
            if (diff > MaxTimeout)
            {
                return Task.FromResult(TimeSpan.Zero);
            }

            // Idle time keeps growing from the set value, e.g. 10 s set 5 s ago returns 15 s.
            var add = now - _setTime;
            var adjusted = _time + add;

            return Task.FromResult(adjusted);
        }
    }

    /// <summary>
    /// Allows setting idle timeout manually.
    /// </summary>
    /// <param name="time">Time span representing the current idle time.</param>
    public void SetIdleTime(TimeSpan time)
    {
        lock (_lock)
        {
            _time = time;
            // Uses local time, so a clock change between set and read shifts the computed idle
            // time.
            _setTime = DateTime.Now;
        }
    }
}
