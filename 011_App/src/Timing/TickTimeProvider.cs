/*
 * Singleton TimeProvider whose timestamps are milliseconds taken from Environment.TickCount64.
 */
#pragma warning disable MD002
using System;

namespace Timing
{
    public sealed class TickTimeProvider : TimeProvider
    {
        public static readonly TickTimeProvider Instance = new();

        private TickTimeProvider()
        {

        }

        /// <summary>
        /// A frequency of 1000 makes TimeProvider treat each tick as one millisecond, so timestamps
        /// 2500 apart give 2.5 seconds elapsed.
        /// </summary>
        public override long TimestampFrequency => 1000L;

        public override long GetTimestamp() => Environment.TickCount64;
    }
}
