using System;

namespace DorlaTor.Core.Native.Power
{
    /// <summary>Power settings a service registers for (RegisterPowerSettingNotification).</summary>
    public static class PowerSettingsNotifications
    {
        /// <summary>The console display turned off (0), on (1) or dimmed (2).</summary>
        public static readonly Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");

        public static PBT_POWER_BROADCAST_TYPE ToPowerBroadcastType(this uint eventType)
        {
            return (PBT_POWER_BROADCAST_TYPE)eventType;
        }

        public static POWER_DISPLAY_STATE ToPowerDisplayState(this uint displayState)
        {
            return (POWER_DISPLAY_STATE)displayState;
        }
    }
}
