using System;
using System.Threading;

namespace TickTiming
{
    /// <summary>
    /// Marks when the displays last changed and whether a programmatic move is under way, so that
    /// the main window's own moves are told apart from the user's. TryClaim lets one caller through
    /// once.
    /// </summary>
    internal sealed class TickCounter
    {
        private long _startTicks = -1;
        private int _holders;
        private int _claimed;

        public void MarkStart()
        {
            Interlocked.Exchange(ref _startTicks, Environment.TickCount64);
        }

        /// <summary>Milliseconds since the last MarkStart; long.MaxValue before the first.</summary>
        public long GetElapsed()
        {
            long start = Interlocked.Read(ref _startTicks);
            return start < 0 ? long.MaxValue : Environment.TickCount64 - start;
        }

        /// <summary>True while a programmatic move holds the counter.</summary>
        public bool IsRunning()
        {
            return Volatile.Read(ref _holders) > 0;
        }

        public void Acquire()
        {
            Interlocked.Increment(ref _holders);
        }

        public void Release()
        {
            Interlocked.Decrement(ref _holders);
        }

        /// <summary>True for the first caller only.</summary>
        public bool TryClaim()
        {
            return Interlocked.Exchange(ref _claimed, 1) == 0;
        }
    }
}
