/*
 * Holds fixed GUIDs that identify each event kind, exposed as static properties, and ToList
 * gathers them into one collection. The GUID literals differ only in their last two hex digits, so
 * each new ID must stay unique in that position or elsewhere.
 */
using System;
using System.Collections.Generic;

namespace sdpv2
{
    namespace api
    {
        public static class event_ids
        {
            /// <summary>
            /// Each property parses its literal anew on every access; Guid is a value type, so
            /// every call yields an equal value.
            /// </summary>
            public static Guid EVENT_ID_SDPV2_STATE_CHANGED { get { return new Guid("{53445076-3265-7674-0010-50E3EF2F9F00}"); } }
            
            public static Guid EVENT_ID_SDPV2_CHANNEL_ON_ERROR { get { return new Guid("{53445076-3265-7674-0010-50E3EF2F9F01}"); } }
            
            public static Guid EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE { get { return new Guid("{53445076-3265-7674-0010-50E3EF2F9F02}"); } }
            
            public static Guid EVENT_ID_SDPV2_DEVICE_SETTINGS_ON_UPDATE { get { return new Guid("{53445076-3265-7674-0010-50E3EF2F9F03}"); } }
            
            public static Guid EVENT_ID_SDPV2_SMART_NOTIFICATION_ON_UPDATE { get { return new Guid("{53445076-3265-7674-0010-50E3EF2F9F04}"); } }
            
            public static Guid EVENT_ID_SDPV2_DPC_STATE_ON_UPDATE { get { return new Guid("{53445076-3265-7674-0010-50E3EF2F9F05}"); } }

            public static Guid EVENT_ID_SDPV2_SWG_ON_UPDATE { get { return new Guid("{53445076-3265-7674-0010-50E3EF2F9F06}"); } }

            public static Guid EVENT_ID_SDPV2_LOGS_COLLECTION_ON_PUBLISH { get { return new Guid("{53445076-3265-7674-0010-50E3EF2F9F07}"); } }

            /// <summary>
            /// Returns a fresh list on each call, in declaration order, so a caller can change it
            /// without affecting later calls. An event ID added as a property appears here only if
            /// it is also added to this initializer.
            /// </summary>
            public static List<Guid> ToList()
            {
                return new List<Guid>
                {
                    EVENT_ID_SDPV2_STATE_CHANGED,
                    EVENT_ID_SDPV2_CHANNEL_ON_ERROR,
                    EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE,
                    EVENT_ID_SDPV2_DEVICE_SETTINGS_ON_UPDATE,
                    EVENT_ID_SDPV2_SMART_NOTIFICATION_ON_UPDATE,
                    EVENT_ID_SDPV2_DPC_STATE_ON_UPDATE,
                    EVENT_ID_SDPV2_SWG_ON_UPDATE,
                    EVENT_ID_SDPV2_LOGS_COLLECTION_ON_PUBLISH
                };
            }
        }
    }
}
