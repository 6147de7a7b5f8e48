namespace DorlaTor.Helpers
{
    /// <summary>
    /// Enum PowerBroadcastStatus explain the <see cref="WndProc"/> values.
    /// <para/>
    /// Sent using LParam.
    /// </summary>
    /// <see cref="https://docs.microsoft.com/en-us/windows/win32/power/wm-powerbroadcast#pbt_apmpowerstatuschange-10-0x0000000a"/>
    public enum PowerEventCode
    {
        /// <summary>
        ///  System is suspending operation. Process the PBT_APMQUERYSUSPEND notification the same as you would a WM_QUERYENDSESSION notification.
        /// </summary>
        QuerySuspend = 0,

        /// <summary>
        /// Suspend request was denied
        /// </summary>
        QuerySuspendFailed = 2,

        /// <summary>
        /// Requesting app can perform any preparation needed to send the system into the suspended state
        /// </summary>
        Suspend = 4,

        /// <summary>
        /// Operation is resuming automatically from a low-power state. This message is sent after PBT_APMRESUMESUSPEND if the system has registered for wake notification. The system has woken up without user intervention and the user is not present.
        /// </summary>
        ResumeCritical = 6,

        /// <summary>
        /// The operation is resuming from a low-power state. This message is sent every time the system resumes.
        /// </summary>
        ResumeSuspend = 7,
        /// <summary>
        /// BatteryLow is 9. Values without an initializer take the previous value plus one, so
        /// PowerStatusChange is 10 and OemEvent is 11.
        /// </summary>
        BatteryLow = 9,

        PowerStatusChange,
        OemEvent,
        /// <summary>
        /// Set explicitly to 18, so it does not follow on from OemEvent.
        /// </summary>
        ResumeAutomatic = 18
    }
}
