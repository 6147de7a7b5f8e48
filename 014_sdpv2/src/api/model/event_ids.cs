using System;
using System.Collections.Generic;
using sdpv2.api.constants;

namespace sdpv2.api.model
{
    /// <summary>
    /// Container class for event IDs.
    /// </summary>
    public static class event_ids
    {
        /// <summary>
        /// Event ID for state changes in SDPv2.
        /// </summary>
        public static Guid EVENT_ID_SDPV2_STATE_CHANGED => new Guid("{53445076-3265-7674-0010-50E3EF2F9F00}");

        /// <summary>
        /// Event ID for errors on SDPv2 channel.
        /// </summary>
        public static Guid EVENT_ID_SDPV2_CHANNEL_ON_ERROR => new Guid("{53445076-3265-7674-0010-50E3EF2F9F01}");

        /// <summary>
        /// Event ID for global config updates in SDPv2.
        /// </summary>
        public static Guid EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE => new Guid("{53445076-3265-7674-0010-50E3EF2F9F02}");

        /// <summary>
        /// Event ID for device settings updates in SDPv2.
        /// </summary>
        public static Guid EVENT_ID_SDPV2_DEVICE_SETTINGS_ON_UPDATE => new Guid("{53445076-3265-7674-0010-50E3EF2F9F03}");

        /// <summary>
        /// Event ID for smart notification updates in SDPv2.
        /// </summary>
        public static Guid EVENT_ID_SDPV2_SMART_NOTIFICATION_ON_UPDATE => new Guid("{53445076-3265-7674-0010-50E3EF2F9F04}");

        /// <summary>
        /// Event ID for DPC state updates in SDPv2
        /// </summary>
        public static Guid EVENT_ID_SDPV2_DPC_STATE_ON_UPDATE => new Guid("{53445076-3265-7674-0010-50E3EF2F9F05}");

        /// <summary>
        /// Event ID for Secure Web Gateway state updates in SDPv2
        /// </summary>
        public static Guid EVENT_ID_SDPV2_SWG_ON_UPDATE => new Guid("{53445076-3265-7674-0010-50E3EF2F9F06}");

        /// <summary>
        /// Event ID for logs collection publish in SDPv2
        /// </summary>
        public static Guid EVENT_ID_SDPV2_LOGS_COLLECTION_ON_PUBLISH => new Guid("{53445076-3265-7674-0010-50E3EF2F9F07}");

        /// <summary>
        /// Event ID for BI events in SDPv2
        /// </summary>
        public static Guid EVENT_ID_SDPV2_BI_EVENT => new Guid("{53445076-3265-7674-0010-50E3EF2F9F08}");

        /// <summary>
        /// Converts event IDs to list.
        /// </summary>
        public static List<Guid> ToList()
        {
            // A new list is built on every call, so callers may modify it freely. Each getter also
            // returns a new Guid with the same value, so comparisons must be by value. When an
            // event id is added above, it must also be added here or it will be missing from the
            // list.
            return new List<Guid>
            {
                EVENT_ID_SDPV2_STATE_CHANGED,
                EVENT_ID_SDPV2_CHANNEL_ON_ERROR,
                EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE,
                EVENT_ID_SDPV2_DEVICE_SETTINGS_ON_UPDATE,
                EVENT_ID_SDPV2_SMART_NOTIFICATION_ON_UPDATE,
                EVENT_ID_SDPV2_DPC_STATE_ON_UPDATE,
                EVENT_ID_SDPV2_SWG_ON_UPDATE,
                EVENT_ID_SDPV2_LOGS_COLLECTION_ON_PUBLISH,
                EVENT_ID_SDPV2_BI_EVENT
            };
        }
    }
}
