/*
 * Keeps the latest renew request as UTC ticks in one long, with 0 meaning none pending. The value
 * is changed only through Interlocked, so marking and claiming can race across threads. The
 * injected clock decides every age check.
 */
using System;
using System.Threading;
using NLog;

namespace SessionRenewal
{
    /// <summary>
    /// Records the latest session-renew request and lets a single caller claim it,
    /// provided the request is no older than the allowed age.
    /// </summary>
    internal class SessionRenewalGate
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        internal static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(10);

        private readonly Func<DateTime> utcNow;
        private readonly TimeSpan maxAge;
        private long requestedTicks;

        internal SessionRenewalGate(Func<DateTime> utcNow, TimeSpan maxAge)
        {
            this.utcNow = utcNow;
            this.maxAge = maxAge;
        }

        public void MarkRequested()
        {
            Interlocked.Exchange(ref requestedTicks, utcNow().Ticks);
        }

        public bool TryClaim()
        {
            // Swapping in 0 consumes the request atomically, so of two concurrent callers only one
            // sees the ticks.
            long ticks = Interlocked.Exchange(ref requestedTicks, 0L);
            if (ticks == 0L)
            {
                return false;
            }

            TimeSpan age = utcNow() - new DateTime(ticks, DateTimeKind.Utc);
            // A stale request is still consumed. With maxAge at 10 minutes, a request marked at
            // 12:00 and claimed at 12:11 returns false, and a later claim finds 0.
            if (age > maxAge)
            {
                Logger.Info(
                    $"Session-renew request is {age.TotalMinutes:F0} minutes old - " +
                    $"not claiming it for this callback.");
                return false;
            }

            return true;
        }
    }
}
