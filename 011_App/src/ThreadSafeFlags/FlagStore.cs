/*
 * Holds boolean channel flags behind a lock so that threads can read and set them. Only
 * QUICK_SERVICE_RESTART_LOGIN_FIX is present at the start, set to false.
 */
using System.Collections.Generic;

namespace ThreadSafeFlags
{
    public class FlagStore
    {
        private readonly object syncRoot = new object();

        private readonly Dictionary<ChannelFlag, bool> flags = new Dictionary<ChannelFlag, bool> { { ChannelFlag.QUICK_SERVICE_RESTART_LOGIN_FIX, false } };
        public bool GetFlag(ChannelFlag flag)
        {
            lock (syncRoot)
            {
                // Reading a flag that was never set throws KeyNotFoundException, while SetFlag
                // adds a flag or overwrites it.
                return flags[flag];
            }
        }

        public void SetFlag(ChannelFlag flag, bool value)
        {
            lock (syncRoot)
            {
                flags[flag] = value;
            }
        }
    }
}
