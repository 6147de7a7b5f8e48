/*
 * Signals a timeout at most once per interval. The first check only starts the clock; with
 * timeoutMs 60000, a check at 30 s returns false, and a check at 61 s returns true and restarts
 * the clock.
 */
using System.Diagnostics;

namespace Timers;

internal sealed class TimeoutGate
{
  private readonly long timeoutMs;
  private readonly Stopwatch stopwatch;

  public TimeoutGate(long timeoutMs)
  {
    this.stopwatch = new Stopwatch();
    this.timeoutMs = timeoutMs;
  }

  public bool TryConsumeTimeout()
  {
    if (!this.stopwatch.IsRunning)
    {
      this.stopwatch.Start();
      return false;
    }
    if (!TimeoutGate.IsTimedOut(this.stopwatch.IsRunning, this.stopwatch.ElapsedMilliseconds, this.timeoutMs))
      return false;
    this.stopwatch.Restart();
    return true;
  }

  /// <summary>
  /// Stops the clock, so the next check starts a fresh interval and returns false.
  /// </summary>
  public void ResetTimeout() => this.stopwatch.Reset();

  internal static bool IsTimedOut(bool isRunning, long elapsedMs, long timeoutMs) => isRunning && elapsedMs >= timeoutMs;
}
