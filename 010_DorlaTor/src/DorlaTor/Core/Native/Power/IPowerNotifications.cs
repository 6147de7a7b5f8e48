using System;
using System.Threading.Tasks;

namespace DorlaTor.Core.Native.Power
{
    /// <summary>
    /// Power notifications the agent service takes over the main pipe: from the helper service
    /// (display state, from its power events) and from the desktop program (modern standby).
    /// </summary>
    public interface IPowerNotifications
    {
        Task NotifyModernStandByStarted(DateTime eventTime);

        /// <summary>The console display state: 0 off, 1 on, 2 dimmed.</summary>
        Task NotifyDisplayStatusChange(uint newState);
    }
}
